/*
 * Stand-in for the game's Il2CppSLZ.Marrow and Il2CppSLZ.VRMK types, which these machines do not
 * have: the parts of a player rig as plain data. The rig's verbs flip its flags, its fixed update
 * moves its bodies by their velocity, and the time manager steps its scale. Methods that the mod
 * hooks are kept from inlining, so that Harmony's patches reach every caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public sealed class Avatar : MonoBehaviour
    {
        public float height = 1.75f;
    }
}

namespace Il2CppSLZ.Marrow
{
    using Avatar = Il2CppSLZ.VRMK.Avatar;

    public sealed class RigManager : MonoBehaviour
    {
        public enum BodyState { OnFoot }

        public BodyState _bodyState;
        public Avatar avatar;
        public Seat activeSeat;
        public Health health;
        public PhysicsRig physicsRig;
        public RemapRig remapRig;
        public OpenControllerRig controllerRig;
        private Vector3 target;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Teleport(Vector3 position, bool zeroVelocity) { target = position; InternalTeleport(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Teleport(Vector3 position, Vector3 forward, bool zeroVelocity) => Teleport(position, zeroVelocity);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Teleport(Transform to, bool zeroVelocity) => Teleport(to.position, zeroVelocity);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportToPose(Vector3 position, Vector3 forward, bool zeroVelocity) => Teleport(position, zeroVelocity);

        // Moves every body of the rig by the pelvis's offset to the target.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InternalTeleport()
        {
            Vector3 shift = target - physicsRig.torso.rbPelvis.position;
            foreach (Rigidbody body in physicsRig.selfRbs) body.position += shift;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchAvatar(Avatar avatar) => this.avatar = avatar;
    }

    public sealed class PhysicsRig : MonoBehaviour
    {
        internal static readonly List<PhysicsRig> all = new();

        public PhysTorso torso;
        public PhysGrounder physG;
        public Rigidbody rbKnee, rbFeet;
        public ConfigurableJoint kneePelvisJoint;
        public Hand leftHand, rightHand;
        public float footballRadius = 0.25f;
        public List<Rigidbody> selfRbs = new();
        public CollisionCollector[] _collisionCollectors;
        public LayerMask footballColCheckMask;
        public bool shutdown;
        public bool _ballLocoEnabled = true;
        public int onLadder;

        public PhysicsRig() => all.Add(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFixedUpdate(float deltaTime)
        {
            foreach (Rigidbody body in selfRbs)
                if (!body.isKinematic) body.position += body.velocity * deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAfterFixedUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RagdollRig() => _ballLocoEnabled = false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnRagdollRig() => _ballLocoEnabled = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShutdownRig() => shutdown = torso.shutdown = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TurnOnRig() => shutdown = torso.shutdown = false;
    }

    public sealed class PhysTorso : MonoBehaviour
    {
        public Rigidbody rbPelvis, rbChest, rbHead, rbSpine;
        public bool shutdown;
    }

    public sealed class PhysGrounder : MonoBehaviour
    {
        public bool isGrounded = true;
    }

    public sealed class RemapRig : MonoBehaviour
    {
        public Vector3 _currentVelocity, _currentAcceleration, _effectiveAcceleration, _trackedDebt, _locoDebt, _physDebt, _artificialDelta;
        public float _crouchVelocity;
    }

    public sealed class OpenControllerRig : MonoBehaviour
    {
        public Transform headset;
        public BaseController leftController, rightController;
    }

    public sealed class BaseController : MonoBehaviour
    {
        // The field and the method are two sources; a device may fill only one of them.
        public bool _bButton;
        public bool reportedB;

        public bool GetBButton() => reportedB;
    }

    public sealed class Hand : MonoBehaviour { }

    public sealed class CollisionCollector : MonoBehaviour
    {
        public float _highestImpulseSqrMag;
    }

    public sealed class Seat : MonoBehaviour { }

    public sealed class Health : MonoBehaviour
    {
        public float curr_Health = 100f;
    }

    // Each step halves the time scale, e.g. step 2 runs at 0.25.
    public static class TimeManager
    {
        public static int cur_timeScaleStep;
        public static float _curTimeScale = 1f;
        public static bool _slowMoEnabled = true;
        public static bool _isPaused;

        public static void DECREASE_TIMESCALE() => _curTimeScale = MathF.Pow(0.5f, ++cur_timeScaleStep);

        public static void RESET_TIMESCALE()
        {
            cur_timeScaleStep = 0;
            _curTimeScale = 1f;
        }
    }

    public sealed class FlyingGun : MonoBehaviour
    {
        // The game flies the player here; the stand-in only keeps the hand.
        public Hand hand;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerGripUpdate(Hand hand) => this.hand = hand;
    }
}
