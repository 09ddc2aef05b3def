/*
 * The melon that MelonLoader starts: creates the preferences, installs the hooks and binds the
 * local rig, then joins the parts each frame (B gestures, slow motion) and each physics step of
 * the local rig (ownership, standing up, falls, impacts). Times are unscaled, so slow motion does
 * not stretch gestures.
 */
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

[assembly: MelonInfo(typeof(QuestRagdoll.QuestRagdollMod), "QuestRagdoll", "1.0.0", "QuestRagdoll developers")]

namespace QuestRagdoll;

internal sealed class QuestRagdollMod : MelonMod
{
    /// <summary>
    /// The pelvis rests while slower than this, e.g. at 0.02 s steps it may move 0.01 a step.
    /// </summary>
    private const float RestSpeed = 0.5f;
    // How long a flying gun in a local hand keeps falls from counting.
    private const double FlyingSeconds = 1.0;

    internal MelonPreferences_Entry<TriggerBinding> Binding;
    internal MelonPreferences_Entry<double> DoubleTapWindow;
    internal MelonPreferences_Entry<float> ImpactSensitivity;
    internal MelonPreferences_Entry<float> FallSpeed;
    internal MelonPreferences_Entry<float> RecoverDelay;

    internal LocalRig Rig;
    internal OwnershipMachine Ownership;
    private readonly ButtonReader buttons = new();
    private readonly SlowMotion slowMotion = new();
    private TapRecognizer leftTap, rightTap;
    private RecoveryGate gate;
    private FallTracker fall;
    private ImpactTracker impact;
    // entering: our own ShutdownRig and RagdollRig are coming back through the hooks.
    private bool entering, auto;
    private float dt;
    private float lastHealth;
    private Vector3 lastPelvis;
    private double flyingUntil;

    private static double Now => Time.unscaledTimeAsDouble;

    public override void OnInitializeMelon()
    {
        MelonPreferences_Category category = MelonPreferences.CreateCategory("QuestRagdoll");
        Binding = category.CreateEntry("Binding", TriggerBinding.DoubleTapB);
        DoubleTapWindow = category.CreateEntry("DoubleTapWindow", 0.35);
        ImpactSensitivity = category.CreateEntry("ImpactSensitivity", 1f);
        FallSpeed = category.CreateEntry("FallSpeed", 6f);
        RecoverDelay = category.CreateEntry("RecoverDelay", 2f);

        Patches.Mod = this;
        if (Patches.Install(HarmonyInstance, LoggerInstance))
            LoggerInstance.Msg($"Loaded: ragdoll on {Binding.Value}, falls over {FallSpeed.Value} m/s and impacts.");
        else
            LoggerInstance.Error("Could not hook the physics rig; falls, impacts and standing up stay off.");
    }

    public override void OnUpdate()
    {
        slowMotion.Tick(Now);
        if (Rig != null && !Rig.Alive)
        {
            Rig = null;
            Patches.Forget();
        }
        if (Rig == null)
        {
            // A new rig's velocities have no history with the old one's.
            Rig = LocalRig.TryBind();
            fall.Reset();
            impact.Reset();
        }
        if (Rig == null || !Rig.ControllersAlive) return;

        bool menuOpen = TimeManager._isPaused;
        // Both hands are read every frame, so each recognizer sees every sample.
        bool left = leftTap.Update(Binding.Value, buttons.Down(Rig.Left, false, Now), menuOpen, Now, DoubleTapWindow.Value);
        bool right = rightTap.Update(Binding.Value, buttons.Down(Rig.Right, true, Now), menuOpen, Now, DoubleTapWindow.Value);
        if (!left && !right) return;

        if (Ownership.Owns) gate.Request();
        else if (Ownership.State == Authority.External) StandUp(false, takeOver: true);
        else if (Rig.OnFoot && !Rig.Seated && !Rig.OnLadder) Enter(false);
    }

    // A fall or impact ragdoll is auto: it stands up by itself and starts slow motion.
    private bool Enter(bool isAuto)
    {
        if (!Ownership.TryEnter(Rig.Limp)) return false;
        entering = true;
        Rig.Rig.ShutdownRig();
        Rig.Rig.RagdollRig();
        entering = false;
        gate.Reset();
        fall.Reset();
        impact.Reset();
        Rig.StopRise();
        auto = isAuto;
        if (isAuto) slowMotion.Begin(Now);
        return true;
    }

    // Waits for room to stand or crouch above a found floor, unless patience is spent; then
    // releases the limp (ours, or another's taken over), aligns the legs and ramps the knee.
    private void StandUp(bool patienceSpent, bool takeOver)
    {
        bool found = Rig.FindFloor(out Vector3 floor);
        if (found && !patienceSpent && !Rig.HasRoom(floor, false) && !Rig.HasRoom(floor, true)) return;
        if (!(takeOver ? Ownership.TryOverrideExternal() : Ownership.TryExit())) return;
        Rig.Align(found, floor);
        Rig.ExitLimp();
        Rig.StartRise();
        slowMotion.End();
    }

    internal void OnNativeFixed(nint rig, float deltaTime)
    {
        if (Rig != null && rig == Rig.Id) dt = deltaTime;
    }

    internal void OnNativeStep(nint rig)
    {
        if (Rig == null || rig != Rig.Id) return;
        if (Ownership.Reconcile(Rig.TorsoOff, Rig.LegsOff, dt)) Rig.TurnOnTorso();
        Rig.Rise(dt);

        Rig.Position(out Vector3 pelvis);
        bool atRest = (pelvis - lastPelvis).sqrMagnitude < RestSpeed * dt * (RestSpeed * dt);
        lastPelvis = pelvis;
        float health = Rig.Manager.health.curr_Health;
        bool damaged = health < lastHealth;
        lastHealth = health;

        if (Ownership.Owns)
        {
            if (gate.Sample(dt, atRest, auto, RecoverDelay.Value, out bool patienceSpent))
                StandUp(patienceSpent, takeOver: false);
            return;
        }
        if (Rig.Limp) return;

        bool eligible = Rig.OnFoot && !Rig.Seated && !Rig.OnLadder && Now >= flyingUntil;
        Rig.Velocities(out Vector3 pelvisVelocity, out Vector3 chestVelocity);
        if (fall.Sample(pelvisVelocity.y, eligible, dt, FallSpeed.Value))
        {
            Enter(true);
            return;
        }
        float load = impact.Sample(Vec(pelvisVelocity), Vec(chestVelocity), Rig.ContactSpeed(), damaged, Rig.Grounded,
                                   ImpactSensitivity.Value, out Vec3 push);
        if (load >= 1f && Enter(true)) Haptics.Impact(load, Rig.SideOf(push));
    }

    private static Vec3 Vec(Vector3 v) => new Vec3(v.x, v.y, v.z);

    internal void OnForeignCall(nint rig, ForeignCall call)
    {
        if (entering || Rig == null || rig != Rig.Id) return;
        switch (call)
        {
            case ForeignCall.Ragdoll: Ownership.ExternalRagdoll(); break;
            case ForeignCall.Shutdown: Ownership.ExternalShutdown(); break;
            case ForeignCall.Wake: Ownership.ExternalWake(); break;
            case ForeignCall.TurnOn: Ownership.ExternalTurnOn(); break;
        }
    }

    internal void OnTeleport(nint manager)
    {
        if (Rig == null || manager != Rig.ManagerId) return;
        fall.Reset();
        impact.Reset();
        Rig.StopRise();
    }

    // The next frame binds the rig anew, with the new avatar's mass and height.
    internal void OnAvatarChanged(nint manager)
    {
        if (Rig == null || manager != Rig.ManagerId) return;
        Rig.StopRise();
        Rig = null;
    }

    internal void OnNimbus(FlyingGun gun, nint hand)
    {
        if (Rig != null && (hand == Rig.LeftHandId || hand == Rig.RightHandId)) flyingUntil = Now + FlyingSeconds;
    }
}
