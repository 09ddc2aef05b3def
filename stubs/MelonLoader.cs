/*
 * Stand-in for MelonLoader, which these machines do not have: the melon base class, its info
 * attribute, a console logger and preferences kept in memory, and the loader's part: load the melon
 * that an assembly's MelonInfo names, call OnInitializeMelon, then run frames (a fixed step of every
 * live rig, then each melon's OnUpdate).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }

    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
        Version = version;
    }
}

public abstract class MelonMod
{
    public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
    public MelonLogger.Instance LoggerInstance { get; internal set; }

    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string name;

        public Instance(string name) => this.name = name;

        public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{name}] Warning: {text}");
        public void Error(string text) => Console.WriteLine($"[{name}] Error: {text}");
    }
}

public static class MelonPreferences
{
    private static readonly Dictionary<string, MelonPreferences_Category> categories = new();

    public static MelonPreferences_Category CreateCategory(string identifier)
        => categories.TryGetValue(identifier, out var c) ? c : categories[identifier] = new MelonPreferences_Category();
}

public sealed class MelonPreferences_Category
{
    private readonly Dictionary<string, object> entries = new();

    // An entry made before keeps its value, as a saved preference would.
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        => (MelonPreferences_Entry<T>)(entries.TryGetValue(identifier, out object e)
            ? e : entries[identifier] = new MelonPreferences_Entry<T> { Value = default_value });
}

public sealed class MelonPreferences_Entry<T>
{
    public T Value { get; set; }
}

// The loader's part, for the example and the tests.
public static class Loader
{
    public const float FixedStep = 0.02f;
    private static readonly List<MelonMod> melons = new();

    public static MelonMod Load(string assemblyName)
    {
        var info = Assembly.Load(assemblyName).GetCustomAttribute<MelonInfoAttribute>()
                   ?? throw new InvalidOperationException($"{assemblyName} names no melon");
        var melon = (MelonMod)Activator.CreateInstance(info.SystemType, nonPublic: true);
        melon.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
        melon.LoggerInstance = new MelonLogger.Instance(info.Name);
        Console.WriteLine($"Loading melon {info.Name} {info.Version}");
        melons.Add(melon);
        melon.OnInitializeMelon();
        return melon;
    }

    // One frame of 0.02 s: a fixed step of every live rig, then each melon's OnUpdate.
    public static void Frame()
    {
        Time.unscaledTimeAsDouble += FixedStep;
        PhysicsRig.all.RemoveAll(rig => rig.WasCollected);
        foreach (PhysicsRig rig in PhysicsRig.all)
        {
            rig.OnFixedUpdate(FixedStep);
            rig.OnAfterFixedUpdate();
        }
        foreach (MelonMod melon in melons) melon.OnUpdate();
    }

    public static void Run(double seconds)
    {
        for (int i = (int)Math.Round(seconds / FixedStep); i > 0; i--) Frame();
    }
}
