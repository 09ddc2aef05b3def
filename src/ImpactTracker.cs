/*
 * Measures how sharply the torso was jolted over the last three samples and returns it relative to
 * a threshold; Vec3 is a minimal float vector for this arithmetic.
 */
using System;
using Il2CppSLZ.Marrow;

namespace QuestRagdoll;

internal readonly struct Vec3
{
    internal readonly float X, Y, Z;

    internal Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }

    internal float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);
    internal bool Finite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);

    public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    internal static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}

// Compares the newest pelvis and chest positions with those three samples back.
// The chest travel along the pelvis travel is capped at the pelvis travel. It is
// then scaled by sensitivity and divided by a threshold. The threshold is lower
// with contact or damage and higher for a grounded, mostly upward move.
internal struct ImpactTracker
{
    /// <summary>
    /// Divisors for the scaled chest travel: a free move, one corroborated by contact or damage,
    /// and a grounded landing.
    /// </summary>
    internal const float FreeDelta = 8f;
    internal const float CorroboratedDelta = 5f;
    internal const float LandingDelta = 9.5f;

    // Contact speed that counts as corroboration at sensitivity 1.
    internal const float ContactSpeed = 3f;

    // Oldest -> newest.
    private Vec3 p0, p1, p2, c0, c1, c2;
    private int filled;

    internal void Reset() => filled = 0;

    // Returns the dimensionless 'load' (1.0 = threshold reached). 'push' is the
    // pelvis travel, used for haptic direction.
    internal float Sample(Vec3 pelvis, Vec3 chest, float contactSpeed, bool damaged, bool grounded, float sensitivity, out Vec3 push)
    {
        push = default;

        // A non-finite pose empties the history, so three further samples are needed before any
        // load is computed again.
        if (!pelvis.Finite || !chest.Finite) { filled = 0; return 0f; }

        float load = 0f;
        // The newest pose is compared with the oldest stored pose.
        if (filled == 3)
        {
            Vec3 pelvisTravel = pelvis - p0;
            Vec3 chestTravel = chest - c0;
            float distance = pelvisTravel.Length;

            if (distance > 0.01f)
            {
                // The chest travel projected onto the pelvis direction; it is negative when the
                // chest moved against the pelvis, and Min keeps it from exceeding the pelvis
                // travel.
                float chestAlong = MathF.Min(distance, Vec3.Dot(chestTravel, pelvisTravel) / distance);

                bool landing = grounded && pelvisTravel.Y > 0.8f * distance;
                // Higher sensitivity lowers the needed contact speed, e.g. 1.5 needs 2; at
                // sensitivity 0 the bound is infinite, so only damage corroborates.
                bool contact = damaged || contactSpeed >= ContactSpeed / sensitivity;
                float divisor = landing ? LandingDelta
                              : contact ? CorroboratedDelta : FreeDelta;
                // E.g. chestAlong 4 at sensitivity 1 gives 4/5 = 0.8 with contact and 4/8 = 0.5
                // without.
                load = chestAlong * sensitivity / divisor;
                push = pelvisTravel;
            }
        }

        // The history shifts after the comparison, so this pose becomes p0 three calls later.
        p0 = p1; p1 = p2; p2 = pelvis;
        c0 = c1; c1 = c2; c2 = chest;
        if (filled < 3) filled++;

        return load;
    }
}
