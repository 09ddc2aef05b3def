/*
 * The tests' host: one mod loaded through its MelonInfo for the whole run (Harmony's patches are
 * process-wide, so tests run one at a time), and a fresh player for each test.
 */
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestRagdoll.Tests;

internal static class Play
{
    private static QuestRagdollMod mod;

    // A player over a floor whose top is y = 0, with the mod bound to it and every earlier
    // gesture, ragdoll and slow motion settled.
    internal static QuestRagdollMod Fresh(float pelvisY, out RigManager player)
    {
        mod ??= (QuestRagdollMod)Loader.Load("QuestRagdoll");
        mod.Binding.Value = TriggerBinding.DoubleTapB;
        mod.DoubleTapWindow.Value = 0.35;
        mod.ImpactSensitivity.Value = 1f;
        mod.FallSpeed.Value = 6f;
        mod.RecoverDelay.Value = 2f;
        TimeManager._isPaused = false;
        TimeManager.RESET_TIMESCALE();
        Game.ClearBoxes();
        Game.AddBox(new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        player = Game.Spawn(new Vector3(0f, pelvisY, 0f));
        Loader.Run(1.5);
        return mod;
    }

    internal static void DoubleTap(BaseController hand)
    {
        for (int i = 0; i < 2; i++)
        {
            Game.HoldB(hand, true);
            Loader.Run(0.1);
            Game.HoldB(hand, false);
            Loader.Run(0.1);
        }
    }

    internal static void Move(RigManager player, Vector3 velocity)
    {
        foreach (Rigidbody body in player.physicsRig.selfRbs) body.velocity = velocity;
    }

    // Falling from the current velocity under gravity, as the game's physics would accelerate it.
    internal static void Fall(RigManager player, double seconds)
    {
        for (int i = (int)(seconds / Loader.FixedStep); i > 0; i--)
        {
            foreach (Rigidbody body in player.physicsRig.selfRbs) body.velocity.y -= 9.81f * Loader.FixedStep;
            Loader.Frame();
        }
    }

    internal static bool Limp(RigManager player) => player.physicsRig.shutdown || !player.physicsRig._ballLocoEnabled;
}
