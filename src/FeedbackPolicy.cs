/*
 * Pure numeric and boolean rules. ChargeFeedback uses ChargeAmount and IsCharging.
 */
using System;

namespace ShackleCannon;

internal static class FeedbackPolicy
{
    /// <summary>
    /// A non-finite multiplier becomes 2, then clamps to 1–5. Only positive finite durations are
    /// scaled: 1.5 s with multiplier 8 gives 7.5 s, while 0, negatives, NaN and infinity pass
    /// through.
    /// </summary>
    internal static float ActivationSeconds(float original, float multiplier)
    {
        if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) multiplier = 2f;
        multiplier = Math.Max(1f, Math.Min(5f, multiplier));
        return original > 0f && !float.IsInfinity(original) ? original * multiplier : original;
    }

    internal static float ChargeAmount(float progress) => 0.06f + 0.28f * Math.Max(0f, Math.Min(1f, progress));

    /// <summary>
    /// Progress must lie strictly between 0 and 1, so neither the untouched nor the completed cast
    /// counts.
    /// </summary>
    internal static bool IsCharging(bool localHeld, bool usingPrimary, bool finished, float progress) =>
        localHeld && usingPrimary && !finished && progress > 0f && progress < 1f;
}
