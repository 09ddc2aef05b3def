/*
 * Keeps three clocks per fixed step: total time down, time continuously at rest, and time a rise
 * request has waited. Only Reset zeroes the down clock and clears Requested, so it must be called
 * when a new fall begins.
 */
namespace QuestRagdoll;

// Decides when a limp body may stand up. It never does so before MinimumDown.
// After that it rises on request once it has rested for ManualSettle, or on
// request once ManualPatience has passed. Otherwise it rises automatically once
// it has rested for 'delay'.
internal struct RecoveryGate
{
    // Shortest time spent down.
    internal const float MinimumDown = 0.35f;

    // Rest a requested rise waits for.
    internal const float ManualSettle = 0.2f;

    // After this long a request rises even if the body never came to rest.
    internal const float ManualPatience = 3f;

    // fixed-step residue
    private const float Slack = 1e-4f;

    private float down;
    private float settled;
    private float waiting;

    internal bool Requested { get; private set; }

    internal void Reset()
    {
        down = settled = waiting = 0f;
        Requested = false;
    }

    internal void Request() => Requested = true;

    // `patienceSpent` tells the caller that the request has waited out
    // ManualPatience.
    internal bool Sample(float dt, bool atRest, bool auto, float delay, out bool patienceSpent)
    {
        down += dt;
        // Any step not at rest restarts the rest clock, e.g. 0.15 of rest followed by one moving
        // step returns it to 0.
        settled = atRest ? settled + dt : 0f;
        waiting = Requested ? waiting + dt : 0f;
        // patienceSpent is reported even before MinimumDown has passed, while the rise itself
        // still waits.
        patienceSpent = waiting + Slack >= ManualPatience;

        if (down + Slack < MinimumDown) return false;
        // && binds tighter than ||, so the three ways up are independent: a request plus rest,
        // spent patience, or auto plus rest for 'delay'.
        return Requested && settled + Slack >= ManualSettle || patienceSpent
            || auto && settled + Slack >= delay;
    }
}
