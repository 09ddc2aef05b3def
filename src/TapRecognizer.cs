/*
 * Turns a stream of B samples into at most one trigger per gesture for the chosen TriggerBinding.
 * State carries across calls, so samples must arrive in order, and a change of binding starts from
 * scratch.
 */
using Il2CppSLZ.Marrow;

namespace QuestRagdoll;

// Recognizes a double tap or a hold of B. A double tap fires on the second press
// when it follows a short first tap within the window. A hold fires once B has
// stayed down for HoldSeconds.
internal struct TapRecognizer
{
    internal const double HoldSeconds = 0.4;
    internal const double MaxTapSeconds = 0.3;

    private TriggerBinding mode;
    private bool armed, wasDown, held, firstTap, blocked;
    private double pressedAt;

    internal void Reset() => armed = wasDown = held = firstTap = blocked = false;

    // One B input sample. A press that starts while the menu is open is ignored
    // until the next press.
    internal bool Update(TriggerBinding binding, bool down, bool menuOpen, double now, double window)
    {
        if (binding != mode)
        {
            mode = binding;
            Reset();
        }

        if (mode == TriggerBinding.Disabled) return false;
        // After a reset nothing counts until B has been seen released once, so a press held across
        // a reset or binding change never fires.
        if (!armed)
        {
            if (!down) armed = true;
            return false;
        }

        bool pressed = down && !wasDown;
        bool released = !down && wasDown;
        wasDown = down;

        if (pressed)
        {
            blocked = menuOpen;
            if (blocked)
            {
                firstTap = held = false;
                return false;
            }
            // The window runs from the first press, not its release, e.g. window 0.35: press at
            // 1.00, release at 1.20 sets firstTap, and a press at 1.30 is 0.30 later and fires.
            if (mode != TriggerBinding.HoldB && firstTap && now - pressedAt <= window)
            {
                firstTap = false;
                // Blocking also skips the release handling below, so this second tap cannot become
                // the first tap of a new pair.
                blocked = true;                // one completed trigger
                return true;
            }
            pressedAt = now;
            firstTap = held = false;
            return false;
        }

        if (blocked) return false;

        if (mode == TriggerBinding.HoldB)
        {
            // held makes a hold fire only once per press; the next press clears it.
            if (down && !held && now - pressedAt >= HoldSeconds) { held = true; return true; }
        }
        else if (released)
        {
            // A tap held longer than MaxTapSeconds is not counted as a first tap.
            firstTap = now - pressedAt <= MaxTapSeconds;
        }

        return false;
    }
}

// Which B gesture triggers the ragdoll, set by the Binding preference.
internal enum TriggerBinding { Disabled, DoubleTapB, HoldB }
