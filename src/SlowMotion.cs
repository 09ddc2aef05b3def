/*
 * Takes one slow-motion step from the game's TimeManager for about 0.9 s and remembers the step it
 * produced, so Tick and End can tell whether they still own the time scale. Tick must run each
 * frame for the timeout to take effect.
 */
using Il2CppSLZ.Marrow;

namespace QuestRagdoll;

// Slows time by one step. It never starts while the game is paused or already
// scaled, or while the user has disabled slow motion. The normal rate is
// restored only if nobody else has changed the step since.
internal sealed class SlowMotion
{
    private bool owned;
    private int step;
    private double until;

    internal static bool Scaled => TimeManager.cur_timeScaleStep != 0 || TimeManager._curTimeScale < 0.97f;

    internal void Begin(double now)
    {
        if (owned || !TimeManager._slowMoEnabled || TimeManager._isPaused || Scaled) return;
        TimeManager.DECREASE_TIMESCALE();
        step = TimeManager.cur_timeScaleStep;
        // If the decrease left the step at 0, nothing was slowed, so no ownership is taken and End
        // will not reset anything.
        owned = step != 0;
        until = now + 0.9;
    }

    internal void Tick(double now)
    {
        if (!owned) return;
        if (TimeManager.cur_timeScaleStep != step) { owned = false; return; }   // someone else scaled: abandon
        if (now >= until) End();
    }

    internal void End()
    {
        if (!owned) return;
        owned = false;
        if (TimeManager.cur_timeScaleStep == step) TimeManager.RESET_TIMESCALE();
    }
}
