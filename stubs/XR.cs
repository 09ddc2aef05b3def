/*
 * Stand-in for UnityEngine.XR, which these machines do not have: one device a hand, valid and able
 * to take impulses on one channel, which records every pulse sent to it.
 */
using System.Collections.Generic;

namespace UnityEngine.XR;

public enum XRNode { LeftHand = 4, RightHand = 5 }

public struct HapticCapabilities
{
    public bool supportsImpulse;
    public uint numChannels;
}

// A class here, so that the pulses a caller sends stay with the hand's one device.
public sealed class InputDevice
{
    public bool isValid = true;
    public HapticCapabilities capabilities = new() { supportsImpulse = true, numChannels = 1u };
    public readonly List<(uint channel, float amplitude, float duration)> pulses = new();

    public bool TryGetHapticCapabilities(out HapticCapabilities capabilities)
    {
        capabilities = this.capabilities;
        return isValid;
    }

    public bool SendHapticImpulse(uint channel, float amplitude, float duration)
    {
        if (!isValid || channel >= capabilities.numChannels) return false;
        pulses.Add((channel, amplitude, duration));
        return true;
    }
}

public static class InputDevices
{
    private static readonly Dictionary<XRNode, InputDevice> devices = new();

    public static InputDevice GetDeviceAtXRNode(XRNode node)
        => devices.TryGetValue(node, out InputDevice d) ? d : devices[node] = new InputDevice();
}
