/*
 * Accumulates time spent descending, one fixed-step sample at a time.
 */
using Il2CppSLZ.Marrow;

namespace QuestRagdoll;

// Reports a fall once the body has descended faster than DescentSpeed for at
// least MinimumSeconds and is currently falling faster than the threshold.
internal struct FallTracker
{
    internal const float MinimumSeconds = 0.45f;
    internal const float DescentSpeed = 0.5f;

    private float descending;

    internal void Reset() => descending = 0f;

    internal bool Sample(float verticalVelocity, bool eligible, float dt, float threshold)
    {
        float fall = -verticalVelocity;
        // The negated comparison also treats a NaN velocity as not descending; being ineligible or
        // slowing to DescentSpeed or below restarts the count.
        if (!eligible || !(fall > DescentSpeed)) { descending = 0f; return false; }

        descending += dt;
        // The 1e-4 absorbs float error from summing dt, e.g. nine steps of 0.05 still reach 0.45.
        return descending + 1e-4f >= MinimumSeconds && fall > threshold;
    }
}
