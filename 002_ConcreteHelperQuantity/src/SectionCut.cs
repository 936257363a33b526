/*
 * Cuts a straight segment against a polygon outline and returns the parts that lie inside, as mm
 * distances from the segment start. Crossings with each edge are collected as fractions from 0 to
 * 1 along the segment and sorted. Each gap between neighbouring fractions is tested at its
 * midpoint, and consecutive inside gaps merge into one interval.
 */
namespace ConcreteHelper.Quantity;

/// <summary>1つの切り口。梁の軸に沿った 0〜軸長 mm の区間</summary>
public readonly record struct CutInterval(double FromMm, double ToMm)
{
    public double LengthMm => ToMm - FromMm;
}

/// <summary>線分と断面図形の交わり（1次元の演算）</summary>
public static class SectionCut
{
    /// <summary>これより短い切り口は鉄筋を置かない</summary>
    public const double MinLengthMm = 0.5;

    /// <summary>
    /// 線分 from→to が断面に入っている区間を mm で返す（from 起点）。
    /// 穴・切り欠きで区間が割れる。
    /// </summary>
    public static List<CutInterval> Intervals(IReadOnlyList<Pt> outline, Pt from, Pt to)
    {
        double? open = null;
        var result = new List<CutInterval>();
        if (outline.Count < 3) return result;

        var dir = to - from;
        double length = dir.Length;

        // 線分の上の位置（線分の長さを 1 にして返す）
        double Project(Pt p)
        {
            var d = p - from;
            // Clamping keeps the endpoints of a parallel edge that reach past the segment on its
            // ends.
            return Math.Min(Math.Max((d.X * dir.X + d.Y * dir.Y) / (length * length), 0), 1);
        }

        void Close(double b)
        {
            if (open is not double a) return;
            open = null;
            double fromMm = a * length, toMm = b * length;
            if (toMm - fromMm >= MinLengthMm) result.Add(new CutInterval(fromMm, toMm));
        }

        // A zero-length segment returns no intervals; Project would otherwise divide by zero.
        if (length <= 1e-9) return result;

        var cuts = new List<double> { 0, 1 };
        for (int i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Count];
            var e = b - a;
            double denom = dir.X * e.Y - dir.Y * e.X;
            var f = a - from;
            // For a parallel or collinear edge, both endpoints are added so an edge running along
            // the segment still splits it.
            if (Math.Abs(denom) <= 1e-12 * length * Math.Max(e.Length, 1e-9))
            {
                cuts.Add(Project(a));
                cuts.Add(Project(b));
                continue;
            }
            double t = (f.X * e.Y - f.Y * e.X) / denom;
            double u = (f.X * dir.Y - f.Y * dir.X) / denom;
            // The ends 0 and 1 are already in the list, so only crossings strictly between them
            // are added.
            if (u >= -1e-9 && u <= 1 + 1e-9 && t > 0 && t < 1) cuts.Add(t);
        }
        cuts.Sort();

        for (int k = 0; k + 1 < cuts.Count; k++)
        {
            double f0 = cuts[k], f1 = cuts[k + 1];
            // Duplicate fractions from shared vertices give empty gaps and are skipped.
            if (f1 - f0 <= 1e-12) continue;
            double mid = (f0 + f1) / 2;
            if (PolygonMath.Contains(outline, from + dir * mid))
                open ??= f0;
            else
                Close(f0);
        }
        // Ends a run that is still inside at the segment end.
        Close(1);
        return result;
    }
}
