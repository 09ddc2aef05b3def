/*
 * Binds the local player's physics rig, controllers and key rigidbodies from BoneLib's player
 * references, then offers the reads and writes needed each fixed step: state flags, torso
 * velocities, contact strength, a floor probe, a room check, leg realignment and a timed ramp of
 * the knee spring. TryBind returns null until every needed object is live, so the caller retries.
 * Mass, height, layer masks and the body and collector lists are computed once in the constructor
 * and never refreshed.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace QuestRagdoll;

// The local player's rig. It is bound once from the player references, then read
// and written by the mod during the fixed step.
internal sealed partial class LocalRig
{
    /// <summary>
    /// The floor ray starts 0.2 above the pelvis and reaches 0.95, so it finds ground up to 0.75
    /// below the pelvis.
    /// </summary>
    private const float ProbeUp = 0.2f;
    private const float ProbeLength = 0.95f;
    private const float RiseSeconds = 0.45f;

    internal readonly RigManager Manager;
    internal readonly PhysicsRig Rig;
    internal readonly RemapRig Remap;
    internal readonly BaseController Left;
    internal readonly BaseController Right;
    /// <summary>
    /// Native pointers captured at bind time, comparable with the pointers the hooks forward.
    /// </summary>
    internal readonly nint Id;
    internal readonly nint ManagerId;
    internal readonly nint LeftHandId;
    internal readonly nint RightHandId;

    private readonly Hand leftHand;
    private readonly Hand rightHand;
    private readonly Transform head;
    private readonly PhysTorso torso;
    private readonly PhysGrounder grounder;
    private readonly Rigidbody pelvis;
    private readonly Rigidbody chest;
    private readonly Rigidbody knee;
    private readonly Rigidbody feet;
    private readonly ConfigurableJoint kneeJoint;
    private readonly Rigidbody[] bodies;
    private readonly Vector3[] savedVelocity;
    private readonly CollisionCollector[] collectors;
    private readonly float inverseMass;
    private readonly float height;
    private readonly float ballRadius;
    private readonly int solidMask;
    private readonly int floorMask;

    /// <summary>
    /// authored is the knee drive to restore and written the last drive set here, so an outside
    /// change can be told apart from the ramp's own writes.
    /// </summary>
    private JointDrive authored;
    private JointDrive written;
    private bool rising;
    private bool driveWritten;
    private float riseAge;

    internal static LocalRig TryBind()
    {
        RigManager manager = BoneLib.Player.RigManager;
        PhysicsRig rig = BoneLib.Player.PhysicsRig;
        RemapRig remap = BoneLib.Player.RemapRig;
        BaseController left = BoneLib.Player.LeftController;
        BaseController right = BoneLib.Player.RightController;
        OpenControllerRig controllers = BoneLib.Player.ControllerRig;
        // Any dead or missing reference means the player is not ready; nothing is cached and null
        // is returned.
        if (!Live(manager) || !Live(rig) || !Live(remap) || !Live(left) || !Live(right) || !Live(controllers) || !rig.isActiveAndEnabled)
            return null;

        PhysTorso rigTorso = rig.torso;
        // The constructor reads all of these, so each is checked before construction.
        if (!Live(rigTorso) || !Live(rig.physG) || !Live(rig.rbKnee) || !Live(rig.rbFeet) || !Live(rig.kneePelvisJoint) ||
            !Live(rig.leftHand) || !Live(rig.rightHand) || !Live(controllers.headset) || !Live(manager.avatar) ||
            !Live(rigTorso.rbPelvis) || !Live(rigTorso.rbChest) || !Live(rigTorso.rbHead) || !Live(rigTorso.rbSpine))
            return null;

        return new LocalRig(manager, rig, remap, left, right, controllers.headset);
    }

    private LocalRig(RigManager manager, PhysicsRig rig, RemapRig remap, BaseController left, BaseController right, Transform headset)
    {
        Manager = manager;
        Rig = rig;
        Remap = remap;
        Left = left;
        Right = right;
        head = headset;
        Id = rig.Pointer;
        ManagerId = manager.Pointer;
        leftHand = rig.leftHand;
        rightHand = rig.rightHand;
        LeftHandId = leftHand.Pointer;
        RightHandId = rightHand.Pointer;
        torso = rig.torso;
        grounder = rig.physG;
        pelvis = torso.rbPelvis;
        chest = torso.rbChest;
        knee = rig.rbKnee;
        feet = rig.rbFeet;
        kneeJoint = rig.kneePelvisJoint;
        // The foot ball radius is clamped to 0.05..0.6 and later lifts aligned legs above the
        // floor.
        ballRadius = Math.Clamp(rig.footballRadius, 0.05f, 0.6f);

        float mass = pelvis.mass + chest.mass + torso.rbHead.mass + torso.rbSpine.mass;
        // Mass of the four torso bodies, at least 20; a non-finite sum falls back to 20, e.g. a
        // total of 12 gives inverseMass 0.05.
        inverseMass = 1f / (float.IsFinite(mass) ? Math.Max(20f, mass) : 20f);
        float avatarHeight = manager.avatar.height;
        // A non-finite height falls back to 1.75; others are clamped to 0.7..6.
        height = float.IsFinite(avatarHeight) ? Math.Clamp(avatarHeight, 0.7f, 6f) : 1.75f;

        // The rig's own bodies; the torso and legs when none are listed.
        var own = rig.selfRbs;
        var found = rig.GetComponentsInChildren<Rigidbody>(true);
        var list = new List<Rigidbody>(found.Length);
        for (int i = 0; i < found.Length; i++)
        {
            // Only children also listed in selfRbs are kept; a null selfRbs keeps none, which
            // leads to the fallback list.
            if (Live(found[i]) && own != null && own.Contains(found[i]))
                list.Add(found[i]);
        }
        if (list.Count == 0)
        {
            list.Add(pelvis);
            list.Add(chest);
            list.Add(torso.rbHead);
            list.Add(torso.rbSpine);
            list.Add(knee);
            list.Add(feet);
        }
        bodies = list.ToArray();
        savedVelocity = new Vector3[bodies.Length];

        var live = new List<CollisionCollector>();
        var all = rig._collisionCollectors;
        if (all != null)
        {
            for (int i = 0; i < all.Length; i++)
            {
                if (Live(all[i]))
                    live.Add(all[i]);
            }
        }
        collectors = live.ToArray();

        // Layers used by the rig's own feet, knee, pelvis and chest, removed from both probe masks
        // so the probes skip the player's body.
        int self = 1 << feet.gameObject.layer | 1 << knee.gameObject.layer |
                   1 << pelvis.gameObject.layer | 1 << chest.gameObject.layer;
        // Unknown layer names add nothing; if neither Default nor Static remains, the rig's
        // football check mask is used instead.
        solidMask = (Layer("Default") | Layer("Static")) & ~self;
        if (solidMask == 0)
            solidMask = rig.footballColCheckMask.value & ~self;
        // The floor probe also accepts FeetOnly and Dynamic layers, which the room check does not.
        floorMask = (solidMask | Layer("FeetOnly") | Layer("Dynamic")) & ~self;
    }

    private static int Layer(string name)
    {
        int layer = LayerMask.NameToLayer(name);
        // NameToLayer returns -1 for an unknown name, which maps to an empty mask.
        return layer >= 0 ? 1 << layer : 0;
    }

    /// <summary>
    /// Re-checks the references read each step; the controllers are checked separately by
    /// ControllersAlive.
    /// </summary>
    internal bool Alive => Live(Rig) && Live(Manager) && Live(Remap) && Live(torso) && Live(grounder) &&
                           Live(pelvis) && Live(chest) && Live(knee) && Live(feet);

    internal bool ControllersAlive => Live(Left) && Live(Right);

    internal bool OnFoot => Manager._bodyState == RigManager.BodyState.OnFoot;

    internal bool Seated => Live(Manager.activeSeat);

    internal bool TorsoOff => Rig.shutdown || torso.shutdown;

    /// <summary>
    /// Legs count as off whenever ball locomotion is disabled.
    /// </summary>
    internal bool LegsOff => !Rig._ballLocoEnabled;

    internal bool Limp => TorsoOff || LegsOff;

    internal bool Grounded => grounder.isGrounded;

    internal bool OnLadder => Rig.onLadder > 0;

    internal void Velocities(out Vector3 pelvisVelocity, out Vector3 chestVelocity)
    {
        pelvisVelocity = pelvis.velocity;
        chestVelocity = chest.velocity;
    }

    internal void Position(out Vector3 position)
    {
        position = pelvis.position;
    }

    // Strongest contact impulse this step, as a speed for the torso's mass.
    internal float ContactSpeed()
    {
        // Collectors report squared impulse magnitudes, so the square root of the largest times
        // inverseMass is a speed, e.g. 3600 with mass 20 gives 60 * 0.05 = 3.
        float highest = 0f;
        for (int i = 0; i < collectors.Length; i++)
        {
            CollisionCollector collector = collectors[i];
            if (!Live(collector)) continue;
            float impulse = collector._highestImpulseSqrMag;
            if (impulse > highest) highest = impulse;
        }
        // A NaN never exceeds highest, but an infinite value would, and it yields 0.
        if (!float.IsFinite(highest)) return 0f;
        return MathF.Sqrt(highest) * inverseMass;
    }

    internal void ExitLimp()
    {
        // Both calls are hooked, so the mod also observes them as TurnOn and Wake.
        Rig.TurnOnRig();
        Rig.UnRagdollRig();
    }

    internal void TurnOnTorso()
    {
        Rig.TurnOnRig();
    }

    // Moves the legs under the pelvis, above the floor when one was found, and
    // clears the locomotion state.
    internal void Align(bool floorFound, Vector3 floor)
    {
        Vector3 position = pelvis.position;
        Quaternion rotation = pelvis.rotation;
        // A non-finite pelvis position aborts before anything is moved.
        if (!float.IsFinite(position.sqrMagnitude)) return;

        if (floorFound)
            position.y = Math.Max(position.y, floor.y + ballRadius + 0.02f);

        // Knee and feet both take the pelvis pose.
        Place(knee, position, rotation);
        Place(feet, position, rotation);

        // Velocities are zeroed only when a floor was found, and kinematic bodies are skipped.
        if (floorFound)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (Live(body) && !body.isKinematic)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
        }

        // The remap rig's accumulated motion is zeroed whether or not a floor was found.
        Remap._currentVelocity = default;
        Remap._currentAcceleration = default;
        Remap._effectiveAcceleration = default;
        Remap._trackedDebt = default;
        Remap._locoDebt = default;
        Remap._physDebt = default;
        Remap._artificialDelta = default;
        Remap._crouchVelocity = 0f;
    }

    private static void Place(Rigidbody body, Vector3 position, Quaternion rotation)
    {
        // Sets the transform and the rigidbody pose alike.
        body.transform.SetPositionAndRotation(position, rotation);
        body.position = position;
        body.rotation = rotation;
    }

    internal bool FindFloor(out Vector3 floor)
    {
        Vector3 origin = pelvis.position;
        origin.y += ProbeUp;
        bool found = Physics.Raycast(origin, Vector3.down, out RaycastHit hit, ProbeLength, floorMask, QueryTriggerInteraction.Ignore);
        floor = found ? hit.point : default;
        // Triggers are ignored, and a surface steeper than 60 degrees (normal.y below 0.5) is not
        // accepted as floor.
        return found && hit.normal.y >= 0.5f && float.IsFinite(floor.sqrMagnitude);
    }

    // Whether a standing (or crouched) body fits above the floor point.
    internal bool HasRoom(Vector3 floor, bool crouched)
    {
        // Example for height 1.75: radius 0.1575, standing height 1.6625, sphere centers from
        // floor + 0.2375 to floor + 1.505; crouched height 0.7 reaches only floor + 0.5425.
        float radius = Math.Clamp(height * 0.09f, 0.08f, 0.35f);
        float tall = Math.Max(height * (crouched ? 0.4f : 0.95f), radius * 2f + 0.15f);
        Vector3 bottom = floor;
        Vector3 top = floor;
        // The capsule's lowest point sits 0.08 above the floor point, so the floor surface there
        // is not counted.
        bottom.y += radius + 0.08f;
        top.y += tall - radius;
        return !Physics.CheckCapsule(bottom, top, radius, solidMask, QueryTriggerInteraction.Ignore);
    }

    // -1..1 along the head's left-right axis.
    internal float SideOf(Vec3 push)
    {
        float length = push.Length;
        if (!Live(head) || !(length > 0.01f)) return 0f;
        Vector3 right = head.right;
        // The dot product is negated, e.g. a push of 2 straight along head.right gives -1, and a
        // vertical push gives about 0.
        return Math.Clamp(-(right.x * push.X + right.y * push.Y + right.z * push.Z) / length, -1f, 1f);
    }

    // Ramps the knee spring back up over RiseSeconds, restoring the authored
    // drive afterwards. A ramp still running is stopped first, so its lowered spring is not taken
    // as the authored one.
    internal void StartRise()
    {
        StopRise();
        // No ramp runs when the joint is gone, its y motion is locked, or the authored spring is
        // zero or non-finite.
        if (!Live(kneeJoint) || kneeJoint.yMotion == ConfigurableJointMotion.Locked) return;
        authored = kneeJoint.yDrive;
        riseAge = 0f;
        rising = authored.positionSpring > 0f && float.IsFinite(authored.positionSpring);
    }

    internal void Rise(float dt)
    {
        if (!rising) return;
        if (!Live(kneeJoint))
        {
            rising = driveWritten = false;
            return;
        }

        JointDrive current = kneeJoint.yDrive;
        // A drive that no longer matches the last write was changed from outside, so it becomes
        // the new base.
        if (!driveWritten || !Same(current, written))
            authored = current;

        riseAge += dt;
        // Once the ramp ends, StopRise restores the base drive instead of writing the final step.
        if (riseAge >= RiseSeconds)
        {
            StopRise();
            return;
        }

        written = authored;
        // The spring starts at 65% and grows linearly, e.g. authored 1000 at riseAge 0.225 gives
        // 825.
        written.positionSpring = authored.positionSpring * (0.65f + 0.35f * riseAge / RiseSeconds);
        kneeJoint.yDrive = written;
        driveWritten = true;
    }

    internal void StopRise()
    {
        // The authored drive is restored only while the joint still holds our last write, so an
        // outside change made meanwhile is kept.
        if (rising && driveWritten && Live(kneeJoint) && Same(kneeJoint.yDrive, written))
            kneeJoint.yDrive = authored;
        rising = driveWritten = false;
    }

    /// <summary>
    /// Compares only spring, damper and maximum force.
    /// </summary>
    private static bool Same(JointDrive a, JointDrive b)
        => a.positionSpring == b.positionSpring && a.positionDamper == b.positionDamper && a.maximumForce == b.maximumForce;
}
