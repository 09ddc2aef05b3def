/*
 * One test a job, through the mod as the stand-in loader starts it and its hooks as Harmony
 * installs them, on a freshly spawned player.
 */
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandIn;
using UnityEngine;
using UnityEngine.XR;
using Xunit;
using static QuestRagdoll.Tests.Play;

namespace QuestRagdoll.Tests;

/// <summary>
/// Each test starts from Play.Fresh, which resets the one loaded mod's preferences, spawns a new
/// player over a floor at y = 0 and runs 1.5 s; after that the tests act only through held B, set
/// body velocities and elapsed time.
/// </summary>
public class Jobs
{
    [Fact]
    public void LoadsThroughMelonInfoHooksTheRigAndBindsThePlayer()
    {
        QuestRagdollMod mod = Fresh(1f, out _);

        Assert.Same(mod, Patches.Mod);
        // Harmony's GetPatchInfo gives null for a method with no patches, so if any one of the six
        // PhysicsRig hooks is missing, the test fails here.
        foreach (string name in new[] { "OnAfterFixedUpdate", "OnFixedUpdate", "RagdollRig", "UnRagdollRig", "ShutdownRig", "TurnOnRig" })
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(PhysicsRig), name)));
        // The mod's bound rig is identified by the native pointer of the current player's physics
        // rig.
        Assert.Equal(Player.PhysicsRig.Pointer, mod.Rig.Id);
    }

    /// <summary>
    /// Both hands are run, so a gesture that works on only one controller fails here.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DoubleTapOnEitherHandRagdollsAsOurOwn(bool rightHand)
    {
        QuestRagdollMod mod = Fresh(1f, out RigManager player);
        BaseController hand = rightHand ? player.controllerRig.rightController : player.controllerRig.leftController;
        TimeManager._isPaused = true;   // the menu is open
        DoubleTap(hand);
        // The double tap made while paused must leave the player standing.
        Assert.False(Limp(player));

        TimeManager._isPaused = false;
        DoubleTap(hand);

        // The mod's own ragdoll must both shut the rig down and turn ball locomotion off, while
        // Limp accepts either one alone.
        Assert.True(player.physicsRig.shutdown && !player.physicsRig._ballLocoEnabled);
        Assert.True(mod.Ownership.Owns);   // our own ShutdownRig and RagdollRig were not taken as external
    }

    [Fact]
    public void BStandsUpOnceRestedOrWhenPatienceRunsOut()
    {
        // With the pelvis at 0.1 m, the body lies by the floor and is at rest from the start.
        Fresh(0.1f, out RigManager player);
        BaseController hand = player.controllerRig.rightController;
        DoubleTap(hand);
        Loader.Run(0.5);
        DoubleTap(hand);
        // After 0.5 s down and at rest, the second tap stands the player up within 0.1 s.
        Loader.Run(0.1);
        Assert.False(Limp(player));
        // 0.27 is the floor top at 0, plus the foot ball's radius of 0.25, plus 0.02.
        Assert.Equal(0.27f, player.physicsRig.rbFeet.position.y, 3);   // legs above the floor
        // A spring still under the authored 1000 shows the rise began only just now.
        Assert.True(player.physicsRig.kneePelvisJoint.yDrive.positionSpring < 1000f);   // knee ramping

        DoubleTap(hand);
        Move(player, new Vector3(1f, 0f, 0f));   // never at rest
        DoubleTap(hand);
        // With the body kept moving, rest never comes, so rising waits for patience: the player is
        // still down 2.4 s after the request and up 0.6 s later.
        Loader.Run(2.4);
        Assert.True(Limp(player));
        Loader.Run(0.6);
        Assert.False(Limp(player));
    }

    [Fact]
    public void LongFallRagdollsWithSlowMotionUnlessAFlyingGunIsHeld()
    {
        Fresh(1f, out RigManager player);
        // A FlyingGun gripped by the left hand.
        new GameObject().AddComponent<FlyingGun>().OnTriggerGripUpdate(player.physicsRig.leftHand);
        Fall(player, 0.9);   // 6 m/s is passed at 0.61 s
        Assert.False(Limp(player));

        // Going on with the same descent to 1.5 s in all, about 14.7 m/s from rest, ragdolls, and
        // timescale step 1 is the slow motion that starts with it.
        Fall(player, 0.6);
        Assert.True(Limp(player));
        Assert.Equal(1, TimeManager.cur_timeScaleStep);
    }

    [Fact]
    public void HardImpactRagdollsWithHapticsSkewedAwayFromThePush()
    {
        Fresh(1f, out RigManager player);
        InputDevice left = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand), right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        left.pulses.Clear();
        right.pulses.Clear();
        player.physicsRig._collisionCollectors[0]._highestImpulseSqrMag = 20000f;   // 141 / 39 kg = 3.6 m/s

        Move(player, new Vector3(-6f, 0f, 0f));   // pushed along the head's left: 6 / 5 = 1.2
        Loader.Run(0.1);

        Assert.True(Limp(player));
        // The push is toward the left, so the left hand gets the weak pulse, 0.3 against the
        // right's 1.
        Assert.Equal(0.3f, left.pulses[0].amplitude, 3);
        Assert.Equal(1f, right.pulses[0].amplitude, 3);
        Assert.Equal(1, TimeManager.cur_timeScaleStep);
    }

    [Fact]
    public void FallRagdollStandsUpByItselfAfterRestingRecoverDelay()
    {
        Fresh(1f, out RigManager player);
        Fall(player, 0.7);
        Move(player, default);

        // The 2 s recover delay counts from the moment the velocities are zeroed: still down at
        // 1.8 s, up by 2.2 s, and the slow motion is over by then.
        Loader.Run(1.8);
        Assert.True(Limp(player));
        Loader.Run(0.4);
        Assert.False(Limp(player));
        Assert.Equal(0, TimeManager.cur_timeScaleStep);
    }

    [Fact]
    public void GamesOwnRagdollIsLeftUntilBTakesItOver()
    {
        QuestRagdollMod mod = Fresh(1f, out RigManager player);
        // RagdollRig is called as the game would call it, so ownership becomes External.
        player.physicsRig.RagdollRig();
        // Five seconds is past both the 2 s delay and the 3 s patience, yet an external ragdoll is
        // not stood up.
        Loader.Run(5);
        Assert.True(Limp(player));
        Assert.Equal(Authority.External, mod.Ownership.State);

        // B takes the game's ragdoll over and stands it up.
        DoubleTap(player.controllerRig.rightController);
        Assert.False(Limp(player));
        // Ragdolled again while the knee still ramps: the takeover ramps back to the authored 1000.
        player.physicsRig.RagdollRig();
        DoubleTap(player.controllerRig.rightController);
        Loader.Run(0.5);
        Assert.Equal(1000f, player.physicsRig.kneePelvisJoint.yDrive.positionSpring);

        // The game wakes the legs of our ragdoll; our shutdown alone holds the torso, so it is turned on.
        DoubleTap(player.controllerRig.rightController);
        // The game's UnRagdollRig wakes only the legs. The torso is held by our shutdown alone, so
        // it is handed back, and one frame later the player is fully up.
        player.physicsRig.UnRagdollRig();
        Loader.Frame();
        Assert.False(Limp(player));
    }

    [Fact]
    public void TeleportResetsTrackersAndStopsTheRiseAvatarSwitchRebinds()
    {
        QuestRagdollMod mod = Fresh(0.1f, out RigManager player);
        Fall(player, 0.4);
        // Teleporting mid-fall keeps the velocity but restarts the fall count.
        player.Teleport(new Vector3(0f, 5f, 0f), true);
        Fall(player, 0.4);
        Assert.False(Limp(player));   // 7.8 m/s, but only 0.4 s counted since the teleport
        Move(player, default);

        DoubleTap(player.controllerRig.rightController);
        Loader.Run(0.5);
        DoubleTap(player.controllerRig.rightController);
        // Teleporting during the rise ends it at once and puts the knee spring back to the
        // authored 1000.
        player.Teleport(new Vector3(0f, 0.1f, 0f), true);
        Assert.Equal(1000f, player.physicsRig.kneePelvisJoint.yDrive.positionSpring);

        LocalRig before = mod.Rig;
        player.SwitchAvatar(player.avatar);
        // After an avatar switch and one frame, the mod holds a new LocalRig.
        Loader.Frame();
        Assert.NotSame(before, mod.Rig);
        Assert.NotNull(mod.Rig);
    }

    [Fact]
    public void PreferencesChangeTheJobs()
    {
        QuestRagdollMod mod = Fresh(1f, out RigManager player);
        BaseController hand = player.controllerRig.rightController;
        mod.Binding.Value = TriggerBinding.HoldB;
        DoubleTap(hand);
        Assert.False(Limp(player));
        Game.HoldB(hand, true);
        // Under HoldB, the double tap fires nothing, and a 0.5 s hold passes the 0.4 s that a hold
        // needs.
        Loader.Run(0.5);
        Assert.True(Limp(player));

        mod = Fresh(1f, out player);
        mod.DoubleTapWindow.Value = 0.1;
        // The helper's taps press 0.2 s apart, outside a 0.1 s window.
        DoubleTap(player.controllerRig.rightController);
        Assert.False(Limp(player));

        mod.FallSpeed.Value = 9f;
        // Falling for 0.8 s reaches about 7.8 m/s, which is under the raised 9 m/s.
        Fall(player, 0.8);
        Assert.False(Limp(player));
        Move(player, default);

        mod = Fresh(1f, out player);
        // At sensitivity 0 the impact load is 0, so neither a huge impulse nor a 20 m/s push
        // ragdolls.
        mod.ImpactSensitivity.Value = 0f;
        player.physicsRig._collisionCollectors[0]._highestImpulseSqrMag = 1e9f;
        Move(player, new Vector3(-20f, 0f, 0f));
        Loader.Run(0.1);
        Assert.False(Limp(player));
        Move(player, default);

        // A 0.5 s delay stands the fall ragdoll up within 0.6 s of rest, instead of after 2 s.
        mod.RecoverDelay.Value = 0.5f;
        Fall(player, 0.7);
        Assert.True(Limp(player));
        Move(player, default);
        Loader.Run(0.6);
        Assert.False(Limp(player));
    }
}
