/*
 * Stores a polyline with its running arc lengths so a point can be found by distance along it. The
 * constructor copies the points and sums segment lengths. At binary-searches those sums and
 * interpolates inside the bracketing segment.
 */
using System;

namespace ShackleCannon;

internal readonly struct PathPoint
{
    internal readonly float X, Y, Z;
    internal PathPoint(float x, float y, float z) { X = x; Y = y; Z = z; }

    internal static float Distance(PathPoint a, PathPoint b) =>
        (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    internal static PathPoint Lerp(PathPoint a, PathPoint b, float t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
}

internal sealed class ChainPath
{
    private readonly PathPoint[] points;
    private readonly float[] distances;

    /// <summary>
    /// distances[0] stays 0, so the last entry is the total length.
    /// </summary>
    internal float Length => distances[^1];

    internal ChainPath(PathPoint[] source)
    {
        if (source.Length < 2) throw new ArgumentException("At least two points required.");
        // Cloned so later changes to the caller's array cannot move the path.
        points = (PathPoint[])source.Clone();
        distances = new float[points.Length];
        for (int i = 1; i < points.Length; i++)
            distances[i] = distances[i - 1] + PathPoint.Distance(points[i - 1], points[i]);
        // Rejects paths whose points all coincide (length 0) or whose coordinates overflow to NaN
        // or infinity.
        if (float.IsNaN(Length) || float.IsInfinity(Length) || Length <= 0f)
            throw new ArgumentException("Invalid path length.");
    }

    /// <summary>
    /// Out-of-range distances clamp to the end points. Example: points at x=0,1,3 give distances
    /// 0,1,3. At(2) misses the search, ~i is 2, t=(2-1)/(3-1)=0.5, and the result is x=2.
    /// </summary>
    internal PathPoint At(float distance)
    {
        if (distance <= 0) return points[0];
        if (distance >= Length) return points[^1];
        int i = Array.BinarySearch(distances, distance);
        if (i >= 0) return points[i];
        i = ~i;
        // The bracketing sums straddle the distance, so the denominator is positive even when some
        // segments have zero length.
        float t = (distance - distances[i - 1]) / (distances[i] - distances[i - 1]);
        return PathPoint.Lerp(points[i - 1], points[i], t);
    }
}
