/*
 * Tracks who holds the rig's limp state (nobody, this mod or something external) and whether the
 * current shutdown was started here. The mod asks TryEnter, TryExit or TryOverrideExternal before
 * acting, reports observed native calls through the External verbs, and calls Reconcile every
 * physics step to settle against what the rig shows.
 */
using Il2CppSLZ.Marrow;

namespace QuestRagdoll;

// Pure ownership policy. Reading and writing the native rig lives in the mod,
// which reports what happened and asks what to undo.
internal struct OwnershipMachine
{
    /// <summary>
    /// E.g. at 0.02 s steps, our claim survives at least 13 Reconcile calls even while the rig is
    /// not limp.
    /// </summary>
    internal const float SettleGrace = 0.25f;

    private float age;
    private bool _ownsRagdollState;

    internal Authority State { get; private set; }
    // Whether the current shutdown is ours, so that we may turn the rig back on.
    internal bool ShutdownIsOurs { get; private set; }
    internal bool Owns => _ownsRagdollState;

    // Claims the ragdoll unless another authority holds it, the rig is already
    // limp, or our own shutdown is still standing.
    internal bool TryEnter(bool rigIsLimp)
    {
        // ShutdownIsOurs can outlive our ownership when the game ragdolls the rig, since
        // ExternalRagdoll keeps it, and it blocks any new claim until Reconcile or ExternalTurnOn
        // drops it.
        if (State != Authority.None || rigIsLimp || ShutdownIsOurs) return false;
        State = Authority.Own;
        _ownsRagdollState = ShutdownIsOurs = true;
        age = 0f;
        return true;
    }

    // true = ours to undo (the caller now calls ExitLimp()); false = another
    // module's limp, left untouched.
    internal bool TryExit()
    {
        // Clear also drops ShutdownIsOurs, so the caller's ExitLimp is the only undo that follows.
        if (!_ownsRagdollState) return false;
        Clear();
        return true;
    }

    // Takes over a ragdoll held by someone else.
    internal bool TryOverrideExternal()
    {
        if (State != Authority.External) return false;
        Clear();
        return true;
    }

    // -- Reporting verbs from the mod, which has done the actual I/O: --------

    // The game ragdolled the rig.
    internal void ExternalRagdoll()
    {
        // ShutdownIsOurs is left as it was, so Reconcile can still hand the torso back later.
        _ownsRagdollState = false;
        State = Authority.External;
    }

    // The game shut the rig down.
    internal void ExternalShutdown()
    {
        ShutdownIsOurs = false;
        ExternalRagdoll();
    }

    // The rig was woken up; nobody owns it now.
    internal void ExternalWake()
    {
        _ownsRagdollState = false;
        State = Authority.None;
    }

    // The game turned the rig back on.
    internal void ExternalTurnOn() => ShutdownIsOurs = false;

    // Reconciles with the rig's state for one physics step. Returns 'true' when
    // our shutdown still holds the torso while the legs are back on; the caller
    // then turns the torso on.
    internal bool Reconcile(bool torsoOff, bool legsOff, float dt)
    {
        // Either the torso or the legs being off counts as limp.
        bool limp = torsoOff || legsOff;

        if (_ownsRagdollState)
        {
            // Ownership lasts at least SettleGrace and ends once the rig is no
            // longer limp.
            age += dt;
            if (age >= SettleGrace && !limp) Clear();
            return false;
        }

        if (ShutdownIsOurs)
        {
            // A torso back on ends our shutdown; with the torso still off but the legs on, only
            // our shutdown holds it, so it is cleared and the caller turns the torso on.
            if (!torsoOff) ShutdownIsOurs = false;
            else if (!legsOff)
            {
                Clear();
                return true;
            }
        }

        // Any limp state not held by us, including ours with both parts still off, is attributed
        // to an external authority.
        State = limp ? Authority.External : Authority.None;
        return false;
    }

    internal void Clear()
    {
        State = Authority.None;
        _ownsRagdollState = ShutdownIsOurs = false;
        age = 0f;
    }

}

// Who holds the rig's limp state.
internal enum Authority { None, Own, External }
