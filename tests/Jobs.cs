/*
 * One test a job, through the mod as the stand-in loader starts it and its hooks as Harmony
 * installs them, on a freshly spawned player.
 */
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Xunit;
using static QuestRagdoll.Tests.Play;

namespace QuestRagdoll.Tests;

public class Jobs
{
    [Fact]
    public void LoadsThroughMelonInfoHooksTheRigAndBindsThePlayer()
    {
        QuestRagdollMod mod = Fresh(1f, out _);

        Assert.Same(mod, Patches.Mod);
        foreach (string name in new[] { "OnAfterFixedUpdate", "OnFixedUpdate", "RagdollRig", "UnRagdollRig", "ShutdownRig", "TurnOnRig" })
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(PhysicsRig), name)));
        Assert.Equal(Player.PhysicsRig.Pointer, mod.Rig.Id);
    }
}
