/*
 * The rules of the parts that touch the game: LocalRig on a spawned player (floor probe, room
 * check, leg alignment, knee spring ramp), slow motion and haptics.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace QuestRagdoll.Tests;

/// <summary>
/// No loader time is run here, so each piece acts only when a test calls it. Spawned clears the
/// boxes, so each test adds only the floor or ceiling it needs.
/// </summary>
public class RigRules
{
    private static LocalRig Spawned(float pelvisY)
    {
        Game.ClearBoxes();
        Game.Spawn(new Vector3(0f, pelvisY, 0f));
        return LocalRig.TryBind();
    }

    [Theory]
    [InlineData(0.5f, 0f, "Static", true)]
    [InlineData(0.5f, 0f, "Dynamic", true)]    // the room check does not take it
    [InlineData(0.5f, 70f, "Static", false)]   // steeper than 60 degrees
    [InlineData(1f, 0f, "Static", false)]      // more than 0.75 below the pelvis
    public void FloorProbe(float pelvisY, float tilt, string layer, bool found)
    {
        LocalRig rig = Spawned(pelvisY);
        // Untilted, the box's top is at y = 0, 0.5 or 1 below the pelvis.
        Game.AddBox(new Vector3(0f, -0.1f, 0f), new Vector3(4f, 0.2f, 4f), layer, Quaternion.AngleAxis(tilt, new Vector3(0f, 0f, 1f)));
        Assert.Equal(found, rig.FindFloor(out _));
    }

    // Height 1.75: standing reaches 1.66 above the floor, crouched 0.7.
    [Theory]
    [InlineData(null, 0f, true, true)]
    [InlineData("Static", 1.2f, false, true)]
    [InlineData("Static", 0.6f, false, false)]
    [InlineData("Dynamic", 0.6f, true, true)]   // only the floor probe takes Dynamic
    public void RoomAboveTheFloor(string layer, float ceiling, bool standing, bool crouched)
    {
        LocalRig rig = Spawned(0.5f);
        // The box's underside is at the given ceiling height. A ceiling at 1.2 stops standing,
        // which needs 1.66, but not crouching, which needs 0.7. A ceiling at 0.6 stops both.
        if (layer != null) Game.AddBox(new Vector3(0f, ceiling + 0.5f, 0f), new Vector3(4f, 1f, 4f), layer);
        Assert.Equal(standing, rig.HasRoom(default, false));
        Assert.Equal(crouched, rig.HasRoom(default, true));
    }

    [Fact]
    public void AlignSetsTheLegsAboveTheFloorAndStopsTheBodies()
    {
        LocalRig rig = Spawned(0.1f);
        PhysicsRig physics = Player.PhysicsRig;
        // The pelvis is given a velocity first, to show that Align zeroes it.
        physics.torso.rbPelvis.velocity = new Vector3(1f, 0f, 0f);
        rig.Align(true, default);
        Assert.Equal(0.27f, physics.rbFeet.position.y, 4);   // floor + ball radius 0.25 + 0.02
        Assert.Equal(0.27f, physics.rbKnee.position.y, 4);
        Assert.Equal(0f, physics.torso.rbPelvis.velocity.sqrMagnitude);
    }

    [Fact]
    public void RiseRampsTheKneeSpringRestoresItAndKeepsAnOutsideChange()
    {
        LocalRig rig = Spawned(1f);
        ConfigurableJoint knee = Player.PhysicsRig.kneePelvisJoint;   // authored spring 1000
        rig.StartRise();
        // Rise times add up over a 0.45 s ramp. After 0.225 s the ramp is halfway, so the spring
        // is 1000 × (0.65 + 0.35 × 0.5) = 825. Another 0.25 s passes the end and gives exactly
        // 1000.
        rig.Rise(0.225f);
        Assert.Equal(825f, knee.yDrive.positionSpring, 2);
        rig.Rise(0.25f);
        Assert.Equal(1000f, knee.yDrive.positionSpring);

        rig.StartRise();
        rig.Rise(0.1f);
        // A value written from outside in mid-ramp becomes the base that the ramp scales.
        knee.yDrive = new JointDrive { positionSpring = 500f };
        rig.Rise(0.125f);   // the new base: 500 * (0.65 + 0.35 * 0.5)
        Assert.Equal(412.5f, knee.yDrive.positionSpring, 2);
        knee.yDrive = new JointDrive { positionSpring = 300f };
        // StopRise keeps the outside 300. It does not restore 500 or 1000.
        rig.StopRise();
        Assert.Equal(300f, knee.yDrive.positionSpring);
    }

    [Fact]
    public void SlowMotionNeverStartsOverAPauseOrAnotherScaleAndEndsInTime()
    {
        var slow = new SlowMotion();
        TimeManager.RESET_TIMESCALE();
        TimeManager._isPaused = true;
        slow.Begin(0);
        Assert.Equal(0, TimeManager.cur_timeScaleStep);
        TimeManager._isPaused = false;
        TimeManager.DECREASE_TIMESCALE();   // another's
        slow.Begin(0);
        // Begin adds no step while paused, and none on top of another's slow motion: the step
        // stays 1, not 2.
        Assert.Equal(1, TimeManager.cur_timeScaleStep);

        TimeManager.RESET_TIMESCALE();
        slow.Begin(0);
        slow.Tick(0.8);
        Assert.Equal(1, TimeManager.cur_timeScaleStep);
        slow.Tick(0.9);
        // The slow motion still holds at the 0.8 Tick and has ended by the 0.9 one.
        Assert.Equal(0, TimeManager.cur_timeScaleStep);
    }

    [Fact]
    public void SlowMotionIsAbandonedWhenSomeoneElseScales()
    {
        var slow = new SlowMotion();
        TimeManager.RESET_TIMESCALE();
        slow.Begin(0);
        TimeManager.DECREASE_TIMESCALE();
        slow.Tick(0.1);
        TimeManager.RESET_TIMESCALE();
        TimeManager.DECREASE_TIMESCALE();   // someone else's step, equal to ours
        slow.Tick(1.0);
        // The reset at 423 dropped our step, so the later step is someone else's, and Tick leaves
        // it at 1 even past our end.
        Assert.Equal(1, TimeManager.cur_timeScaleStep);
    }

    [Fact]
    public void HapticsWeakenTheHandOnTheOtherSide()
    {
        InputDevice left = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand), right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        left.pulses.Clear();
        right.pulses.Clear();
        // With a skew of -0.5, the left hand keeps the full 0.8 and the right gets 0.5, for 0.09
        // s.
        Haptics.Impact(0.8f, -0.5f);
        Assert.Equal(0.8f, left.pulses[0].amplitude, 4);
        Assert.Equal(0.5f, right.pulses[0].amplitude, 4);
        Assert.Equal(0.09f, right.pulses[0].duration);
    }
}
