/*
 * The rules that the jobs rest on, part by part: gestures, the B reader, falls, impacts, the
 * recovery gate and ownership.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace QuestRagdoll.Tests;

public class Rules
{
    // Each character is a B sample, 1/16 s apart: '.' up, '#' down, 'm' down with the menu open.
    [Theory]
    [InlineData("DoubleTapB", 0.35, ".#.#.#", "3")]      // a third tap starts no new pair
    [InlineData("DoubleTapB", 0.35, ".##.....##", "")]   // 0.44 s from the first press
    [InlineData("DoubleTapB", 1.0, ".######.##", "")]    // a first tap of 0.375 s is too long
    [InlineData("HoldB", 0.35, ".##########..#########", "8,20")]   // once a press, after 0.4 s
    [InlineData("DoubleTapB", 0.35, ".mm.##.##", "7")]   // a press in the menu does not count
    [InlineData("Disabled", 0.35, ".##.##", "")]
    public void TapRecognizerFires(string binding, double window, string samples, string expected)
    {
        var tap = new TapRecognizer();
        var fired = new List<int>();
        for (int i = 0; i < samples.Length; i++)
            if (tap.Update(System.Enum.Parse<TriggerBinding>(binding), samples[i] != '.', samples[i] == 'm', i / 16.0, window)) fired.Add(i);
        Assert.Equal(expected, string.Join(",", fired));
    }

    [Fact]
    public void APressHeldAcrossABindingChangeNeverFires()
    {
        var tap = new TapRecognizer();
        tap.Update(TriggerBinding.DoubleTapB, false, false, 0.0, 0.35);
        tap.Update(TriggerBinding.DoubleTapB, true, false, 0.1, 0.35);
        for (double t = 1.0; t <= 2.0; t += 0.5) Assert.False(tap.Update(TriggerBinding.HoldB, true, false, t, 0.35));
        tap.Update(TriggerBinding.HoldB, false, false, 2.1, 0.35);
        tap.Update(TriggerBinding.HoldB, true, false, 2.2, 0.35);
        Assert.True(tap.Update(TriggerBinding.HoldB, true, false, 2.7, 0.35));
    }

    private static BaseController Controller() => new GameObject().AddComponent<BaseController>();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ButtonReaderLocksAHandToTheSourceThatFirstPressed(bool field)
    {
        var reader = new ButtonReader();
        BaseController hand = Controller();
        hand._bButton = field;
        hand.reportedB = !field;
        Assert.True(reader.Down(hand, false, 0.0));
        hand._bButton = !field;
        hand.reportedB = field;
        Assert.False(reader.Down(hand, false, 1.0));
    }

    [Fact]
    public void ButtonReaderProbesEachHandOnItsOwnTimer()
    {
        var reader = new ButtonReader();
        BaseController left = Controller(), right = Controller();
        right.reportedB = true;
        Assert.False(reader.Down(left, false, 1.00));   // probes GetBButton(): nothing
        Assert.True(reader.Down(right, true, 1.00));    // not held back by the left probe
        left.reportedB = true;
        Assert.False(reader.Down(left, false, 1.02));   // within 0.05 s of its probe
        Assert.True(reader.Down(left, false, 1.06));
    }

    // Steps of 0.05 s; the step 'slowAt' descends at only 0.5 m/s.
    [Theory]
    [InlineData(-8f, -1, 8)]    // nine steps reach 0.45 s
    [InlineData(-5f, -1, -1)]   // below the 6 m/s threshold
    [InlineData(-8f, 4, 13)]    // a slow step restarts the count
    public void FallTrackerNeedsALongFastDescent(float velocity, int slowAt, int expected)
    {
        var fall = new FallTracker();
        int fired = -1;
        for (int i = 0; i < 30 && fired < 0; i++)
            if (fall.Sample(i == slowAt ? -0.5f : velocity, true, 0.05f, 6f)) fired = i;
        Assert.Equal(expected, fired);
    }

    // Three samples at rest, then one with the given pelvis and chest velocities.
    [Theory]
    [InlineData(4f, 0f, 4f, 0f, 0f, false, false, 1f, 0.5f)]       // free: 4 / 8
    [InlineData(4f, 0f, 4f, 0f, 2f, false, false, 1.5f, 1.2f)]     // contact 2 corroborates at 1.5: 6 / 5
    [InlineData(4f, 0f, 4f, 0f, 0f, true, false, 1f, 0.8f)]        // damage corroborates: 4 / 5
    [InlineData(0f, 4f, 0f, 4f, 0f, false, true, 1f, 4f / 9.5f)]   // a grounded upward move is a landing
    [InlineData(4f, 2f, 4f, 2f, 0f, false, true, 1f, 0.559017f)]   // a grounded, mostly sideways one is not
    [InlineData(2f, 0f, 6f, 0f, 0f, false, false, 1f, 0.25f)]      // chest travel capped at the pelvis's 2
    [InlineData(4f, 0f, 4f, 0f, 99f, false, false, 0f, 0f)]        // sensitivity 0: off
    public void ImpactLoad(float px, float py, float cx, float cy, float contact, bool damaged, bool grounded, float sensitivity, float expected)
    {
        var impact = new ImpactTracker();
        for (int i = 0; i < 3; i++) impact.Sample(default, default, 0f, false, false, 1f, out _);
        float load = impact.Sample(new Vec3(px, py, 0f), new Vec3(cx, cy, 0f), contact, damaged, grounded, sensitivity, out _);
        Assert.Equal(expected, load, 4);
    }

    [Fact]
    public void ANonFinitePoseEmptiesTheImpactHistory()
    {
        var impact = new ImpactTracker();
        var moved = new Vec3(8f, 0f, 0f);
        for (int i = 0; i < 3; i++) impact.Sample(default, default, 0f, false, false, 1f, out _);
        Assert.Equal(0f, impact.Sample(new Vec3(float.NaN, 0f, 0f), default, 0f, false, false, 1f, out _));
        impact.Sample(default, default, 0f, false, false, 1f, out _);
        impact.Sample(default, default, 0f, false, false, 1f, out _);
        Assert.Equal(0f, impact.Sample(moved, moved, 0f, false, false, 1f, out _));
        Assert.Equal(1f, impact.Sample(moved, moved, 0f, false, false, 1f, out _));
    }

    // Steps of 0.05 s; the body moves for the first 'moving' steps (-1: always). Returns the
    // step at which it may rise.
    [Theory]
    [InlineData(true, false, 0, 6)]     // requested and rested, but not before 0.35 s down
    [InlineData(true, false, 10, 13)]   // 0.2 s of rest after the last move
    [InlineData(true, false, -1, 59)]   // patience: 3 s of waiting
    [InlineData(false, true, 0, 39)]    // auto: 2 s of rest
    [InlineData(false, false, 0, -1)]
    public void RecoveryGateRises(bool request, bool auto, int moving, int expected)
    {
        var gate = new RecoveryGate();
        if (request) gate.Request();
        int rose = -1;
        for (int i = 0; i < 100 && rose < 0; i++)
            if (gate.Sample(0.05f, moving >= 0 && i >= moving, auto, 2f, out _)) rose = i;
        Assert.Equal(expected, rose);
    }

    [Fact]
    public void OwnershipEntersOnlyWhenFreeAndExitsOnlyItsOwn()
    {
        var o = new OwnershipMachine();
        Assert.False(o.TryEnter(true));
        Assert.True(o.TryEnter(false));
        Assert.False(o.TryEnter(false));
        Assert.True(o.TryExit());
        Assert.False(o.TryExit());

        o.TryEnter(false);
        o.ExternalRagdoll();
        Assert.False(o.TryExit());
        Assert.False(o.TryEnter(false));   // our shutdown still stands
        Assert.True(o.TryOverrideExternal());
        Assert.Equal(Authority.None, o.State);
    }

    [Fact]
    public void ReconcileHandsTheTorsoBackOnlyForOurShutdown()
    {
        var o = new OwnershipMachine();
        o.TryEnter(false);
        o.ExternalWake();   // the legs of our ragdoll were woken
        Assert.True(o.Reconcile(true, false, 0.02f));
        Assert.Equal(Authority.None, o.State);

        o.TryEnter(false);
        o.ExternalShutdown();   // the game's shutdown replaces ours
        Assert.False(o.Reconcile(true, false, 0.02f));
        Assert.Equal(Authority.External, o.State);
        o.Reconcile(false, false, 0.02f);
        Assert.Equal(Authority.None, o.State);

        o.TryEnter(false);
        o.ExternalRagdoll();
        o.Reconcile(false, true, 0.02f);   // the torso came back on: our shutdown is over
        o.ExternalWake();
        Assert.True(o.TryEnter(false));
    }

    [Fact]
    public void OurClaimOutlivesARigNoLongerLimpForSettleGrace()
    {
        var o = new OwnershipMachine();
        o.TryEnter(false);
        for (int i = 0; i < 12; i++) o.Reconcile(false, false, 0.02f);
        Assert.True(o.Owns);
        o.Reconcile(false, false, 0.02f);   // 0.26 s
        Assert.False(o.Owns);
    }
}
