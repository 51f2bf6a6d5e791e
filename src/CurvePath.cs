/*
 * Models a quadratic Bézier curve and finds positions and directions by arc length. The
 * constructor samples it at 1024 even parameter steps and stores cumulative chord lengths.
 * Parameter inverts that table by binary search and interpolation, and At and Tangent evaluate at
 * the resulting parameter. Distances outside 0..Length continue in a straight line from the nearer
 * end.
 */
using System;

namespace ShackleCannon;

internal sealed class CurvePath
{
    /// <summary>
    /// The tabulated length sums chords, so it slightly undershoots the true arc length.
    /// </summary>
    private const int Samples = 1024;
    private readonly PathPoint a, b, c;
    private readonly float[] distances = new float[Samples + 1];

    internal float Length => distances[Samples];

    internal CurvePath(PathPoint from, PathPoint mid, PathPoint to)
    {
        a = from;
        b = mid;
        c = to;
        var previous = Position(0);
        for (int i = 1; i <= Samples; i++)
        {
            var current = Position((float)i / Samples);
            distances[i] = distances[i - 1] + PathPoint.Distance(previous, current);
            previous = current;
        }
        // Rejects curves whose control points coincide or nearly so.
        if (float.IsNaN(Length) || float.IsInfinity(Length) || Length <= 0.0001f) throw new ArgumentException("Degenerate curve.");
    }

    /// <summary>
    /// De Casteljau evaluation: interpolate along both legs, then between the two results.
    /// </summary>
    private PathPoint Position(float t) { var x = PathPoint.Lerp(a, b, t); var y = PathPoint.Lerp(b, c, t); return PathPoint.Lerp(x, y, t); }

    private float Parameter(float distance)
    {
        if (distance <= 0) return 0;
        if (distance >= Length) return 1;
        int exact = Array.BinarySearch(distances, distance);
        if (exact >= 0) return exact / (float)Samples;
        int next = ~exact;
        float t = (distance - distances[next - 1]) / (distances[next] - distances[next - 1]);
        // Example: a distance a quarter of the way from sample 10 to sample 11 gives next=11,
        // t=0.25 and a parameter of 10.25/1024.
        return ((next - 1) + t) / Samples;
    }

    internal PathPoint At(float distance)
    {
        if (distance < 0 || distance > Length)
        {
            // extra is negative before the start, so the point moves back from a; past the end it
            // moves forward from c by the overshoot.
            float extra = distance < 0 ? distance : distance - Length;
            var end = distance < 0 ? a : c;
            var tangent = Tangent(distance);
            float magnitude = PathPoint.Distance(new(0,0,0), tangent);
            return new(end.X + tangent.X * extra / magnitude, end.Y + tangent.Y * extra / magnitude, end.Z + tangent.Z * extra / magnitude);
        }
        return Position(Parameter(distance));
    }

    /// <summary>
    /// Returns the unnormalized derivative 2((1−t)(b−a)+t(c−b)). When this is near zero, as at an
    /// end where b coincides with that end, the chord c−a is used instead.
    /// </summary>
    internal PathPoint Tangent(float distance)
    {
        float t = Parameter(distance);
        var result = new PathPoint(
            2 * ((1 - t) * (b.X - a.X) + t * (c.X - b.X)),
            2 * ((1 - t) * (b.Y - a.Y) + t * (c.Y - b.Y)),
            2 * ((1 - t) * (b.Z - a.Z) + t * (c.Z - b.Z)));
        return PathPoint.Distance(result, new(0,0,0)) < 0.00001f
            ? new(c.X - a.X, c.Y - a.Y, c.Z - a.Z)
            : result;
    }
}
