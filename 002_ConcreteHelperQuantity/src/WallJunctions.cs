/*
 * Finds where wall segments meet and which wall ends meet no other wall. Both public methods use
 * Points, which collects every wall endpoint and every pairwise segment intersection. It merges
 * points that lie within ToleranceMm on each axis and gives each point unit arms pointing away
 * from it along the touching walls. Find classifies points by how many arms they have, and
 * OpenEnds looks for arms from other walls. No state is kept, so each call recomputes everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConcreteHelper.Quantity;

public static class WallJunctions
{
    public const double ToleranceMm = 30;

    /// <summary>
    /// One wall leaving a point: the wall's id and a unit vector pointing away along that wall, or
    /// (0,0) for a zero-length wall.
    /// </summary>
    private readonly record struct Arm(Guid WallId, (double X, double Y) Direction);

    private const double AngleToleranceDeg = 10;

    public static List<WallJunction> Find(IReadOnlyList<WallLine> walls)
    {
        var junctions = new List<WallJunction>();

        foreach (var ((x, y), arms) in Points(walls))
        {
            var directions = arms
                .Select(a => a.Direction)
                .ToList();
            if (directions.Count < 2)
            {
                continue;
            }

            // Two nearly opposite arms form a straight run, such as two walls continuing end to
            // end, so they are not reported as a corner.
            if (directions.Count == 2 && Collinear(directions[0], directions[1]))
            {
                continue;
            }

            // An L has 2 arms and a T has 3, because the host wall splits into two arms plus the
            // stem. Four or more arms, as when two walls cross mid-span, counts as a cross.
            var kind = directions.Count switch
            {
                2 => WallJunctionKind.Corner,
                3 => WallJunctionKind.Tee,
                _ => WallJunctionKind.Cross,
            };
            var wallId = arms[0].WallId;
            junctions.Add(new WallJunction(kind, x, y, wallId));
        }

        return junctions;
    }

    public static List<WallOpenEnd> OpenEnds(IReadOnlyList<WallLine> walls)
    {
        var open = new List<WallOpenEnd>();
        var points = Points(walls);
        foreach (var wall in walls)
        {
            var endpoints = new (double X, double Y)[]
            {
                (wall.X1, wall.Y1),
                (wall.X2, wall.Y2),
            };
            foreach (var end in endpoints)
            {
                // An end is open unless a merged point near it also has an arm from a different
                // wall; the wall's own arm does not count.
                var hasPartner = points.Any(p =>
                    Near(p.Point, end) &&
                    p.Arms.Any(a => a.WallId != wall.Id));
                if (!hasPartner)
                {
                    open.Add(new WallOpenEnd(wall.Id, end.X, end.Y));
                }
            }
        }

        return open;
    }

    private static List<(
        (double X, double Y) Point,
        List<Arm> Arms)> Points(
        IReadOnlyList<WallLine> walls)
    {
        var candidates = new List<(double X, double Y)>();
        foreach (var wall in walls)
        {
            candidates.Add((wall.X1, wall.Y1));
            candidates.Add((wall.X2, wall.Y2));
        }

        // Intersections add points where walls cross mid-span, which no endpoint supplies; this
        // loop is quadratic in wall count.
        for (var i = 0; i < walls.Count; i++)
        {
            for (var j = i + 1; j < walls.Count; j++)
            {
                var point = Intersection(walls[i], walls[j]);
                if (point.HasValue)
                {
                    candidates.Add(point.Value);
                }
            }
        }

        var result = new List<(
            (double X, double Y) Point,
            List<Arm> Arms)>();
        foreach (var candidate in candidates)
        {
            // A candidate near an already kept point is dropped, so the first one seen stands for
            // the cluster.
            if (result.Any(r => Near(r.Point, candidate)))
            {
                continue;
            }

            var arms = new List<Arm>();
            foreach (var wall in walls)
            {
                var start = (wall.X1, wall.Y1);
                var end = (wall.X2, wall.Y2);
                // A wall ending at the point adds one arm along itself; a wall passing through
                // adds two opposite arms, one toward each end.
                if (Near(start, candidate))
                {
                    arms.Add(new Arm(
                        wall.Id,
                        Direction(start, end)));
                }
                else if (Near(end, candidate))
                {
                    arms.Add(new Arm(
                        wall.Id,
                        Direction(end, start)));
                }
                else if (OnSegment(wall, candidate))
                {
                    arms.Add(new Arm(
                        wall.Id,
                        Direction(candidate, start)));
                    arms.Add(new Arm(
                        wall.Id,
                        Direction(candidate, end)));
                }
            }

            if (arms.Count > 0)
            {
                result.Add((candidate, arms));
            }
        }

        return result;
    }

    /// <summary>
    /// This is a per-axis box test, not Euclidean distance: (0,0) and (25,25) count as near
    /// although they are about 35 apart.
    /// </summary>
    private static bool Near(
        (double X, double Y) a,
        (double X, double Y) b) =>
        Math.Abs(a.X - b.X) <= ToleranceMm
        && Math.Abs(a.Y - b.Y) <= ToleranceMm;

    private static (double X, double Y) Direction(
        (double X, double Y) from,
        (double X, double Y) to)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        return length < 1e-9
            ? (0, 0)
            : (dx / length, dy / length);
    }

    /// <summary>
    /// Arms point away from the junction, so a straight run gives a dot near -1. The absolute value
    /// also accepts near +1, and the threshold is cos 10° ≈ 0.985.
    /// </summary>
    private static bool Collinear(
        (double X, double Y) a,
        (double X, double Y) b)
    {
        var dot = a.X * b.X + a.Y * b.Y;
        return Math.Abs(dot) >=
            Math.Cos(AngleToleranceDeg * Math.PI / 180);
    }

    private static bool OnSegment(
        WallLine wall,
        (double X, double Y) point)
    {
        var dx = wall.X2 - wall.X1;
        var dy = wall.Y2 - wall.Y1;
        var squared = dx * dx + dy * dy;
        if (squared < 1e-9)
        {
            return false;
        }

        var projection =
            (((point.X - wall.X1) * dx)
             + ((point.Y - wall.Y1) * dy))
            / squared;
        if (projection <= 0 || projection >= 1)
        {
            return false;
        }

        // For wall (0,0)-(1000,0) and point (500,20), the projection is 0.5 and the closest point
        // is (500,0). The offset of 20 is at most 30, and the point is 500 from each end, so the
        // result is true.
        var closestX = wall.X1 + projection * dx;
        var closestY = wall.Y1 + projection * dy;
        if (Math.Abs(closestX - point.X) > ToleranceMm ||
            Math.Abs(closestY - point.Y) > ToleranceMm)
        {
            return false;
        }

        var length = Math.Sqrt(squared);
        return projection * length > ToleranceMm
               && (1 - projection) * length > ToleranceMm;
    }

    private static (double X, double Y)? Intersection(
        WallLine a,
        WallLine b)
    {
        var adx = a.X2 - a.X1;
        var ady = a.Y2 - a.Y1;
        var bdx = b.X2 - b.X1;
        var bdy = b.Y2 - b.Y1;
        // The determinant is the cross product of the two directions, so parallel or collinear
        // walls yield no point even when they overlap.
        var determinant = adx * bdy - ady * bdx;
        if (Math.Abs(determinant) < 1e-9)
        {
            return null;
        }

        // t and u are positions along a and b. For a (0,0)-(1000,0) and b (500,-500)-(500,500),
        // the determinant is 1e6, t = u = 0.5, and the point is (500,0).
        var t = ((b.X1 - a.X1) * bdy - (b.Y1 - a.Y1) * bdx) /
            determinant;
        var u = ((b.X1 - a.X1) * ady - (b.Y1 - a.Y1) * adx) /
            determinant;
        // The bounds are inclusive, so walls that touch only at an end still yield a point.
        if (t is < 0 or > 1 || u is < 0 or > 1)
        {
            return null;
        }

        return (a.X1 + t * adx, a.Y1 + t * ady);
    }
}
