/*
 * Numeric rules for chain segmentation and for the climbing end limits.
 */
using System;

namespace ShackleCannon;

internal static class ChainPolicy
{
    /// <summary>
    /// Rounds half away from zero and never returns less than 1. For example, 45/10 gives 5 and
    /// 3/10 gives 1.
    /// </summary>
    internal static int SectionCount(float length, float sectionLength) =>
        Math.Max(1, (int)Math.Round(length / sectionLength, MidpointRounding.AwayFromZero));

    internal static float EndpointBound(float original, float length)
    {
        if (length <= 40f || float.IsNaN(length) || float.IsInfinity(length)) return original;
        // For length 100, safe is 0.005, so 0.01 becomes 0.005 and 0.99 becomes 0.995. The end
        // margin then stays at half a unit of length.
        float safe = Math.Min(0.01f, 0.5f / length);
        return original == 0.01f ? safe : original == 0.99f ? 1f - safe : original;
    }
}
