/*
 * Stand-in for BoneLib.Player and for the game's own part, which these machines do not have:
 * spawning one complete player rig (the last spawned is the player, the one before it is
 * destroyed), placing boxes for the physics queries, and a controller's B as a device fills it.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; internal set; }
        public static PhysicsRig PhysicsRig => RigManager?.physicsRig;
        public static RemapRig RemapRig => RigManager?.remapRig;
        public static OpenControllerRig ControllerRig => RigManager?.controllerRig;
        public static BaseController LeftController => ControllerRig?.leftController;
        public static BaseController RightController => ControllerRig?.rightController;
    }
}

namespace StandIn
{
    using BoneLib;

    public static class Game
    {
        // A standing player whose pelvis is at 'pelvis', the other bodies above and below it.
        public static RigManager Spawn(Vector3 pelvis)
        {
            if (Player.RigManager != null) Object.Destroy(Player.RigManager.gameObject);
            var root = new GameObject();
            RigManager manager = root.AddComponent<RigManager>();
            manager.avatar = root.AddComponent<Avatar>();
            manager.health = root.AddComponent<Health>();
            manager.remapRig = root.AddComponent<RemapRig>();
            OpenControllerRig controllers = manager.controllerRig = new GameObject(root).AddComponent<OpenControllerRig>();
            controllers.headset = new GameObject(controllers.gameObject).transform;
            controllers.leftController = new GameObject(controllers.gameObject).AddComponent<BaseController>();
            controllers.rightController = new GameObject(controllers.gameObject).AddComponent<BaseController>();

            var body = new GameObject(root);
            PhysicsRig rig = manager.physicsRig = body.AddComponent<PhysicsRig>();
            rig.torso = body.AddComponent<PhysTorso>();
            rig.physG = body.AddComponent<PhysGrounder>();
            rig.leftHand = new GameObject(body).AddComponent<Hand>();
            rig.rightHand = new GameObject(body).AddComponent<Hand>();
            rig.torso.rbPelvis = Body(rig, pelvis, 0f, 12f);
            rig.torso.rbSpine = Body(rig, pelvis, 0.2f, 8f);
            rig.torso.rbChest = Body(rig, pelvis, 0.4f, 14f);
            rig.torso.rbHead = Body(rig, pelvis, 0.7f, 5f);
            rig.rbKnee = Body(rig, pelvis, -0.4f, 4f);
            rig.rbFeet = Body(rig, pelvis, -0.75f, 4f);
            rig.kneePelvisJoint = rig.rbKnee.gameObject.AddComponent<ConfigurableJoint>();
            rig.kneePelvisJoint.yDrive = new JointDrive { positionSpring = 1000f, positionDamper = 50f, maximumForce = 5000f };
            rig._collisionCollectors = new[]
            {
                rig.torso.rbPelvis.gameObject.AddComponent<CollisionCollector>(),
                rig.torso.rbChest.gameObject.AddComponent<CollisionCollector>(),
            };
            rig.footballColCheckMask.value = 1 << LayerMask.NameToLayer("Default");
            controllers.headset.position = rig.torso.rbHead.position;
            Player.RigManager = manager;
            return manager;
        }

        private static Rigidbody Body(PhysicsRig rig, Vector3 pelvis, float above, float mass)
        {
            var go = new GameObject(rig.gameObject) { layer = LayerMask.NameToLayer("Player") };
            Rigidbody body = go.AddComponent<Rigidbody>();
            body.mass = mass;
            body.position = go.transform.position = pelvis + new Vector3(0f, above, 0f);
            rig.selfRbs.Add(body);
            return body;
        }

        // A box of the given size, centred at 'center', for Physics.Raycast and CheckCapsule.
        public static void AddBox(Vector3 center, Vector3 size, string layer = "Static", Quaternion? rotation = null)
            => Physics.boxes.Add(new Physics.Box(center, size * 0.5f, rotation ?? Quaternion.identity, LayerMask.NameToLayer(layer)));

        public static void ClearBoxes() => Physics.boxes.Clear();

        // A device that fills both of the controller's sources.
        public static void HoldB(BaseController controller, bool down) => controller._bButton = controller.reportedB = down;
    }
}
