/*
 * Stand-in for UnityEngine, which these machines do not have: objects with a native pointer and a
 * destroyed flag, game objects holding components and children, plain vector and rotation maths,
 * rigidbodies and joints as data, the layer table and the clock that the stand-in loader advances.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Object
{
    private static nint next;

    // A unique stand-in for the native address that hooks forward.
    public nint Pointer { get; } = ++next;
    public bool WasCollected { get; private set; }

    // Marks the object, and a game object's components and children, as destroyed.
    public static void Destroy(Object obj)
    {
        obj.WasCollected = true;
        if (obj is not GameObject go) return;
        foreach (Component c in go.components) Destroy(c);
        foreach (GameObject child in go.children) Destroy(child);
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal readonly List<GameObject> children = new();

    public int layer;
    public Transform transform { get; }

    public GameObject(GameObject parent = null)
    {
        parent?.children.Add(this);
        transform = AddComponent<Transform>();
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        components.Add(c);
        return c;
    }

    internal void Collect<T>(List<T> found)
    {
        foreach (Component c in components) if (c is T t) found.Add(t);
        foreach (GameObject child in children) child.Collect(found);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    // Every object here is active, so includeInactive changes nothing.
    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        gameObject.Collect(found);
        return found.ToArray();
    }
}

public class Behaviour : Component
{
    public bool isActiveAndEnabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public sealed class Transform : Component
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;

    public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
}

public sealed class Rigidbody : Component
{
    public float mass = 1f;
    public bool isKinematic;
    public Vector3 position, velocity, angularVelocity;
    public Quaternion rotation = Quaternion.identity;
}

public enum ConfigurableJointMotion { Locked, Limited, Free }

public struct JointDrive
{
    public float positionSpring, positionDamper, maximumForce;
}

public sealed class ConfigurableJoint : Component
{
    public ConfigurableJointMotion yMotion = ConfigurableJointMotion.Limited;
    public JointDrive yDrive;
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => default;
    public static Vector3 down => new(0f, -1f, 0f);
    public float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
    internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    // E.g. 90 degrees about up turns the right axis (1,0,0) into (0,0,-1), as Unity's left hand does.
    public static Quaternion AngleAxis(float degrees, Vector3 axis)
    {
        float half = degrees * MathF.PI / 360f, s = MathF.Sin(half) / MathF.Sqrt(axis.sqrMagnitude);
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(half));
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}

public struct LayerMask
{
    // The layer table of the stand-in game; its numbers are this stand-in's own.
    private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Static", "Water", "UI", "FeetOnly", "Dynamic", "Player" };

    public int value;

    public static int NameToLayer(string name) => Array.IndexOf(names, name);
}

public enum QueryTriggerInteraction { Ignore }

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
}

public static class Time
{
    // Advanced by the stand-in loader, one frame at a time; time scale does not touch it.
    public static double unscaledTimeAsDouble { get; internal set; }
}
