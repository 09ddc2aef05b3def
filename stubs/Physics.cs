/*
 * Stand-in for UnityEngine.Physics, which these machines do not have: a ray cast and a capsule
 * check against the boxes that the host places (Game.AddBox), each box turned by a rotation and set
 * on one layer. No box is a trigger, so the trigger query changes nothing.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Physics
{
    internal sealed record Box(Vector3 Center, Vector3 Half, Quaternion Rotation, int Layer);

    internal static readonly List<Box> boxes = new();

    // The nearest box face the ray enters within maxDistance; a ray that starts inside a box
    // does not hit that box.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
                               int layerMask, QueryTriggerInteraction query)
    {
        hit = default;
        hit.distance = float.PositiveInfinity;
        foreach (Box box in Query(layerMask))
        {
            Quaternion back = Quaternion.Inverse(box.Rotation);
            Vector3 o = back * (origin - box.Center), d = back * direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 normal = default;
            // Slabs: the ray is inside the box between the last entry and the first exit.
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = Get(o, axis), da = Get(d, axis), h = Get(box.Half, axis);
                if (da == 0f) { if (MathF.Abs(oa) > h) far = -1f; continue; }
                float t1 = (-h - oa) / da, t2 = (h - oa) / da;
                if (MathF.Min(t1, t2) > near) { near = MathF.Min(t1, t2); normal = Axis(axis, da > 0f ? -1f : 1f); }
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            if (near < 0f || near > far || near > maxDistance || near >= hit.distance) continue;
            hit.distance = near;
            hit.point = origin + direction * near;
            hit.normal = box.Rotation * normal;
        }
        return hit.distance <= maxDistance;
    }

    // Whether any box comes within radius of the segment from start to end. The distance to a
    // box is convex along the segment, so a ternary search finds its least value.
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction query)
    {
        foreach (Box box in Query(layerMask))
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float a = lo + (hi - lo) / 3f, b = hi - (hi - lo) / 3f;
                if (Distance(box, start + (end - start) * a) < Distance(box, start + (end - start) * b)) hi = b; else lo = a;
            }
            if (Distance(box, start + (end - start) * lo) <= radius) return true;
        }
        return false;
    }

    private static IEnumerable<Box> Query(int layerMask)
    {
        foreach (Box box in boxes)
            if ((layerMask & 1 << box.Layer) != 0) yield return box;
    }

    private static float Distance(Box box, Vector3 point)
    {
        Vector3 p = Quaternion.Inverse(box.Rotation) * (point - box.Center);
        var outside = new Vector3(Out(p.x, box.Half.x), Out(p.y, box.Half.y), Out(p.z, box.Half.z));
        return MathF.Sqrt(outside.sqrMagnitude);
    }

    private static float Out(float v, float half) => MathF.Max(0f, MathF.Abs(v) - half);
    private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    private static Vector3 Axis(int axis, float sign) => new(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
}
