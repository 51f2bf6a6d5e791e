/*
 * Clamps configured range to 100–10000 and speed to 1–4, and substitutes 2000 and 2 for NaN or
 * infinite input.
 */
using System;

namespace ShackleCannon;

internal static class ConfigPolicy
{
    internal static float Range(float value) =>
        float.IsNaN(value) || float.IsInfinity(value) ? 2000f : Math.Max(100f, Math.Min(10000f, value));

    internal static float Speed(float value) =>
        float.IsNaN(value) || float.IsInfinity(value) ? 2f : Math.Max(1f, Math.Min(4f, value));
}
