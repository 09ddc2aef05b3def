/*
 * Attaches Harmony hooks to the physics rig, the rig manager and FlyingGun, and forwards each
 * hooked call to the static Mod with the instance's native pointer. Until Mod is set, every hook
 * does nothing. Install reports success only for the six PhysicsRig hooks; teleport, avatar and
 * gun hooks may fail without changing its result, and each failure is only logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;

namespace QuestRagdoll;

// Observer only: every hook forwards to the mod. Prefixes return void, so they
// never skip the native body.
internal static class Patches
{
    /// <summary>
    /// Set from outside; while null, every hook returns without effect.
    /// </summary>
    internal static QuestRagdollMod Mod;
    /// <summary>
    /// The last FlyingGun that reported a grip update, kept until Forget clears it.
    /// </summary>
    private static FlyingGun lastGun;

    // Fail-open: a missing method leaves the rest of the mod functional.
    internal static bool Install(HarmonyLib.Harmony harmony, MelonLogger.Instance log)
    {
        var rig = typeof(PhysicsRig);
        var manager = typeof(RigManager);
        bool all = true;

        all &= Add(harmony, log, rig, "OnAfterFixedUpdate", Type.EmptyTypes, null, nameof(AfterFixed));
        // A prefix, so the mod receives the step's dt before the rig runs its own fixed update.
        all &= Add(harmony, log, rig, "OnFixedUpdate", new[] { typeof(float) }, nameof(BeforeFixed), null);
        all &= Add(harmony, log, rig, "RagdollRig", Type.EmptyTypes, null, nameof(Ragdolled));
        all &= Add(harmony, log, rig, "UnRagdollRig", Type.EmptyTypes, null, nameof(UnRagdolled));
        all &= Add(harmony, log, rig, "ShutdownRig", Type.EmptyTypes, null, nameof(ShutDown));
        all &= Add(harmony, log, rig, "TurnOnRig", Type.EmptyTypes, null, nameof(TurnedOn));

        // Each Teleport overload is looked up by its exact parameter types, so every overload is
        // hooked separately to the same prefix.
        Add(harmony, log, manager, "Teleport", new[] { typeof(Vector3), typeof(bool) }, nameof(Teleporting), null);
        Add(harmony, log, manager, "Teleport", new[] { typeof(Vector3), typeof(Vector3), typeof(bool) }, nameof(Teleporting), null);
        Add(harmony, log, manager, "Teleport", new[] { typeof(Transform), typeof(bool) }, nameof(Teleporting), null);
        Add(harmony, log, manager, "TeleportToPose", new[] { typeof(Vector3), typeof(Vector3), typeof(bool) }, nameof(Teleporting), null);
        Add(harmony, log, manager, "InternalTeleport", Type.EmptyTypes, nameof(Teleporting), null);
        // The prefix reuses the teleport path before the switch; the postfix reports the finished
        // switch.
        Add(harmony, log, manager, "SwitchAvatar", new[] { typeof(Il2CppSLZ.VRMK.Avatar) }, nameof(AvatarChanging), nameof(AvatarChanged));

        // Records which hand last used a FlyingGun.
        Add(harmony, log, typeof(FlyingGun), "OnTriggerGripUpdate", new[] { typeof(Hand) }, null, nameof(Flying));

        return all;
    }

    private static bool Add(HarmonyLib.Harmony harmony, MelonLogger.Instance log,
                            Type type, string name, Type[] args, string prefix, string postfix)
    {
        try
        {
            // DeclaredMethod yields null for a missing method, so the null is turned into an
            // exception to share the warning path below.
            var method = AccessTools.DeclaredMethod(type, name, args)
                         ?? throw new MissingMethodException(type.Name, name);
            harmony.Patch(method, Hook(prefix), Hook(postfix));
            return true;
        }
        catch (Exception e)
        {
            log.Warning($"Could not observe {type.Name}.{name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// A null name yields no HarmonyMethod, so that side of the patch is left empty.
    /// </summary>
    private static HarmonyMethod Hook(string name)
        => name == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Patches), name));

    /// <summary>
    /// __0 binds the first argument by position, here the step's float.
    /// </summary>
    private static void BeforeFixed(PhysicsRig __instance, float __0)
        => Mod?.OnNativeFixed(__instance.Pointer, __0);

    /// <summary>
    /// Priority.Last makes it run after other postfixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.Last)]   // runs after the other postfixes
    private static void AfterFixed(PhysicsRig __instance)
        => Mod?.OnNativeStep(__instance.Pointer);

    /// <summary>
    /// These postfixes report each state change after the native call has finished, tagged with
    /// which call it was.
    /// </summary>
    private static void Ragdolled(PhysicsRig __instance) => Mod?.OnForeignCall(__instance.Pointer, ForeignCall.Ragdoll);
    private static void UnRagdolled(PhysicsRig __instance) => Mod?.OnForeignCall(__instance.Pointer, ForeignCall.Wake);
    private static void ShutDown(PhysicsRig __instance) => Mod?.OnForeignCall(__instance.Pointer, ForeignCall.Shutdown);
    private static void TurnedOn(PhysicsRig __instance) => Mod?.OnForeignCall(__instance.Pointer, ForeignCall.TurnOn);

    private static void Teleporting(RigManager __instance) => Mod?.OnTeleport(__instance.Pointer);
    private static void AvatarChanging(RigManager __instance) => Mod?.OnTeleport(__instance.Pointer);
    private static void AvatarChanged(RigManager __instance) => Mod?.OnAvatarChanged(__instance.Pointer);

    // Observes use of the gun, never grants it.
    private static void Flying(FlyingGun __instance, Hand __0)
    {
        if (Mod == null || __0 is null) return;
        lastGun = __instance;
        Mod.OnNimbus(lastGun, __0.Pointer);
    }

    internal static void Forget() => lastGun = null;
}

// Which hooked rig call was observed.
internal enum ForeignCall { Ragdoll, Wake, Shutdown, TurnOn }
