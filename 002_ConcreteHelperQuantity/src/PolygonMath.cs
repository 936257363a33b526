using System;
using System.Collections.Generic;

namespace ConcreteHelper.Quantity;

/// <summary>
/// Basic 2D polygon and polyline operations. Lengths and offsets are in mm.
/// </summary>
public static class PolygonMath
{
    /// <summary>Outward miters longer than this multiple of the offset are bevelled instead.</summary>
    public const double MiterLimit = 4.0;

    /// <summary>Absolute area of a polygon given as an ordered point list.</summary>
    public static double Area(IReadOnlyList<Pt> polygon)
    {
        // Fewer than three points enclose no area; the loop wraps the last point back to the
        // first, so the list need not repeat its start.
        if (polygon.Count < 3) return 0;
        double a = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return Math.Abs(a) / 2;
    }

    /// <summary>Signed shoelace sum; the sign tells whether the points run clockwise or counter-clockwise.</summary>
    public static double SignedArea(IReadOnlyList<Pt> polygon)
    {
        if (polygon.Count < 3) return 0;
        double a = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }

    public static double Perimeter(IReadOnlyList<Pt> polygon)
    {
        // The closing edge from the last point to the first is included, unlike PolylineLength.
        if (polygon.Count < 2) return 0;
        double l = 0;
        for (int i = 0; i < polygon.Count; i++)
            l += (polygon[(i + 1) % polygon.Count] - polygon[i]).Length;
        return l;
    }

    public static double PolylineLength(IReadOnlyList<Pt> points)
    {
        double l = 0;
        for (int i = 0; i + 1 < points.Count; i++)
            l += (points[i + 1] - points[i]).Length;
        return l;
    }

    /// <summary>Even-odd test. Points exactly on an edge may land on either side.</summary>
    public static bool Contains(IReadOnlyList<Pt> polygon, Pt p)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            // The straddle test guarantees pi.Y differs from pj.Y, so the division below never
            // divides by zero.
            if ((pi.Y > p.Y) != (pj.Y > p.Y)
                && p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// True if the point lies inside the polygon or within <paramref name="toleranceMm"/> of its edge.
    /// </summary>
    public static bool Touches(IReadOnlyList<Pt> polygon, Pt p, double toleranceMm)
    {
        // The tolerance only matters for points outside; an inside point is accepted at any
        // distance from the edge.
        if (Contains(polygon, p)) return true;
        if (toleranceMm <= 0 || polygon.Count < 2) return false;
        return DistanceToEdge(polygon, p) <= toleranceMm;
    }

    public static double DistanceToEdge(IReadOnlyList<Pt> polygon, Pt p)
    {
        double best = double.MaxValue;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            best = Math.Min(best, DistanceToSegment(polygon[j], polygon[i], p));
        return best;
    }

    public static double DistanceToSegment(Pt a, Pt b, Pt p)
    {
        double ex = b.X - a.X, ey = b.Y - a.Y;
        double len2 = ex * ex + ey * ey;
        // A degenerate segment is treated as a point, which avoids dividing by a near-zero squared
        // length.
        if (len2 < 1e-12)
        {
            double dx0 = p.X - a.X, dy0 = p.Y - a.Y;
            return Math.Sqrt(dx0 * dx0 + dy0 * dy0);
        }
        double t = ((p.X - a.X) * ex + (p.Y - a.Y) * ey) / len2;
        // Clamping the projection to the segment makes the nearest point an endpoint when p lies
        // beyond either end.
        t = Math.Min(Math.Max(t, 0), 1);
        double cx = a.X + t * ex, cy = a.Y + t * ey;
        double dx = p.X - cx, dy = p.Y - cy;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Counter-clockwise regular polygon approximation of a circle.</summary>
    public static List<Pt> Circle(Pt center, double radius, int segments = 64)
    {
        // The vertices lie on the circle, so the polygon is slightly smaller: with 64 segments its
        // area is about 99.84% of the circle's. Zero segments give an empty list.
        var pts = new List<Pt>(segments);
        for (int i = 0; i < segments; i++)
        {
            double a = 2 * Math.PI * i / segments;
            pts.Add(new Pt(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a)));
        }
        return pts;
    }

    /// <summary>
    /// A band of total width <paramref name="width"/> around <paramref name="centerline"/>,
    /// returned as one polygon. The two offset sides are generated with a mitred join at
    /// every interior vertex and no outward miter longer than four times the offset.
    /// </summary>
    public static List<Pt> Band(IReadOnlyList<Pt> centerline, double width)
        => Band(centerline, width, 0);

    /// <summary>
    /// Same as <see cref="Band(IReadOnlyList{Pt}, double)"/> but shifted sideways
    /// by <paramref name="offsetMm"/>.
    /// </summary>
    public static List<Pt> Band(IReadOnlyList<Pt> line, double width, double offsetMm)
    {
        // Coincident points would give zero-length segments, whose directions are undefined when
        // normalised in the offset step.
        var points = RemoveDuplicates(line);
        if (points.Count < 2 || width <= 0) return new List<Pt>();

        // The two sides sit at offset plus and minus half the width: width 200 with offset 50
        // gives sides at 150 and -50.
        var lefts = OffsetPolyline(points, offsetMm + width / 2);
        var rights = OffsetPolyline(points, offsetMm - width / 2);
        // Reversed so the polygon runs out along one side and back along the other, which closes
        // the outline without crossing itself.
        rights.Reverse();

        var poly = new List<Pt>(lefts.Count + rights.Count);
        poly.AddRange(lefts);
        poly.AddRange(rights);
        return poly;
    }

    /// <summary>
    /// The part of the polyline that starts <paramref name="startMm"/> along it and runs
    /// for <paramref name="lengthMm"/>, both clamped to the polyline's length.
    /// </summary>
    public static List<Pt> SubPolyline(IReadOnlyList<Pt> points, double startMm, double lengthMm)
    {
        var pts = RemoveDuplicates(points);
        if (pts.Count < 2 || lengthMm <= 0) return new List<Pt>();

        double total = PolylineLength(pts);
        // Both ends are clamped: total 1000, start 900 and length 300 give the range 900 to 1000.
        double from = Math.Min(Math.Max(startMm, 0), total);
        double to = Math.Min(Math.Max(from + lengthMm, 0), total);
        if (to - from < 1e-9) return new List<Pt>();

        var result = new List<Pt>();
        double walked = 0;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[i + 1];
            double segLen = (b - a).Length;
            double next = walked + segLen;
            // Only segments that overlap the range add points; t0 and t1 cut the first and last of
            // them.
            if (walked + segLen >= from && walked <= to)
            {
                double t0 = Math.Max(0, (from - walked) / segLen);
                double t1 = Math.Min(1, (to - walked) / segLen);
                var p0 = a + (b - a) * t0;
                var p1 = a + (b - a) * t1;
                // Adjacent segments share a vertex, so the join point is added only once.
                if (result.Count == 0 || (p0 - result[^1]).Length > 1e-9)
                    result.Add(p0);
                if ((p1 - result[^1]).Length > 1e-9)
                    result.Add(p1);
            }
            walked = next;
            // Segments past the end of the range cannot contribute.
            if (walked >= to) break;
        }
        // A range that reduces to a single point yields no polyline.
        return result.Count < 2 ? new List<Pt>() : result;
    }

    /// <summary>Distance along the polyline to the point on it nearest to <paramref name="p"/>.</summary>
    public static double DistanceAlong(IReadOnlyList<Pt> polyline, Pt p)
    {
        var pts = RemoveDuplicates(polyline);
        if (pts.Count < 2) return 0;

        double bestDistance = double.MaxValue;
        double bestAlong = 0;
        double walked = 0;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            var a = pts[i];
            var d = pts[i + 1] - a;
            double segLen = d.Length;
            // Guards against division by zero if two kept points still nearly coincide.
            if (segLen < 1e-12) continue;

            double t = Math.Min(Math.Max((p - a).Dot(d) / (segLen * segLen), 0), 1);
            double dist = (p - (a + d * t)).Length;
            // The strict comparison keeps the earliest segment when two are equally near.
            if (dist < bestDistance)
            {
                bestDistance = dist;
                bestAlong = walked + t * segLen;
            }
            walked += segLen;
        }
        return bestAlong;
    }

    private static List<Pt> RemoveDuplicates(IReadOnlyList<Pt> points)
    {
        var result = new List<Pt>(points.Count);
        foreach (var p in points)
        {
            // Points within 1e-6 mm of the last kept point are dropped; only consecutive repeats
            // are removed.
            if (result.Count == 0 || (p - result[^1]).Length > 1e-6)
                result.Add(p);
        }
        return result;
    }

    private static List<Pt> OffsetPolyline(IReadOnlyList<Pt> points, double distance)
    {
        var result = new List<Pt>(points.Count + 2);
        // Scaled by the offset so the limit is relative; a zero offset gives a zero limit, and any
        // nonzero miter then bevels.
        double miterLimit = Math.Abs(distance) * MiterLimit;
        for (int i = 0; i < points.Count; i++)
        {
            if (i == 0)
            {
                var d = (points[1] - points[0]).Normalized();
                var n = d.Perp();
                result.Add(points[0] + n * distance);
            }
            else if (i == points.Count - 1)
            {
                var d = (points[^1] - points[^2]).Normalized();
                var n = d.Perp();
                result.Add(points[^1] + n * distance);
            }
            else
            {
                var dPrev = (points[i] - points[i - 1]).Normalized();
                var dNext = (points[i + 1] - points[i]).Normalized();
                var nPrev = dPrev.Perp();
                var nNext = dNext.Perp();

                var bis = (nPrev + nNext).Normalized();
                double cos = bis.Dot(nPrev);
                // A sum of normals near zero means the line turns back on itself, so there is no
                // usable bisector and both offset points are kept instead.
                if (cos < 1e-6)
                {
                    // Doubling back on itself: both outer corners.
                    result.Add(points[i] + nPrev * distance);
                    result.Add(points[i] + nNext * distance);
                    continue;
                }

                // The miter length grows as the corner sharpens: at a 90 degree turn cos is about
                // 0.707 and the miter is about 1.414 times the offset; once cos falls below 0.25
                // it passes the limit of 4 and the corner is bevelled on the outer side of the
                // turn. The inner side keeps its miter, where the two offset sides meet.
                double miter = distance / cos;
                bool outer = (dPrev.X * dNext.Y - dPrev.Y * dNext.X) * distance < 0;
                if (outer && Math.Abs(miter) > miterLimit)
                {
                    // Bevel: keep the segment between the two offset points at this vertex.
                    result.Add(points[i] + nPrev * distance);
                    result.Add(points[i] + nNext * distance);
                }
                else
                {
                    result.Add(points[i] + bis * miter);
                }
            }
        }
        return result;
    }
}
