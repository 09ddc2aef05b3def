/*
 * Sends one 0.09 s impulse to each hand's XR device, scaled by strength and skewed toward one
 * side.
 */
using System;
using UnityEngine;
using UnityEngine.XR;

namespace QuestRagdoll;

// A short burst on both hands. 'side' weakens one of them by up to three quarters.
internal static class Haptics
{
    internal static void Impact(float strength, float side)
    {
        // A positive side weakens the left hand and a negative one the right, e.g. strength 1 and
        // side 1 give left 0.25 and right 1.
        Pulse(XRNode.LeftHand, strength * (1f - 0.75f * Math.Max(0f, side)));
        Pulse(XRNode.RightHand, strength * (1f - 0.75f * Math.Max(0f, -side)));
    }

    private static void Pulse(XRNode node, float amplitude)
    {
        InputDevice device = InputDevices.GetDeviceAtXRNode(node);
        // Invalid devices and those without impulse support are skipped; the amplitude is clamped
        // to 0..1 and sent on channel 0.
        if (device.isValid && device.TryGetHapticCapabilities(out HapticCapabilities c) &&
            c.supportsImpulse && c.numChannels > 0u)
            device.SendHapticImpulse(0u, Math.Clamp(amplitude, 0f, 1f), 0.09f);
    }
}
