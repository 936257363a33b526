/*
 * Turns a member's page points into millimetre geometry through a PageCalibration, and from that
 * derives outlines, areas, volumes, band lengths, wall-opening positions and absolute levels.
 * Every mm conversion goes through ToMm, which gives an empty list if any point fails to convert.
 * Callers treat empty or too-short lists as 0 or null rather than throwing. OutlinePdf and
 * WallOpeningCenterline map mm results back with FromMm and likewise return empty on the first
 * failure. DirectArea members bypass geometry and use only the entered area.
 */
using ConcreteHelper.App.Pdf;
using ConcreteHelper.Quantity;
using System.Drawing;

namespace ConcreteHelper.App.Model;

/// <summary>Member の幾何量。較正が無い間は空・0 を返す。</summary>
public static class MemberGeometry
{
    public static List<Pt> OutlineMm(Member member, PageCalibration? cal)
    {
        // A missing or uncalibrated page yields no mm outline, so every area built from this
        // outline falls back to 0.
        if (cal is null || !cal.IsCalibrated) return [];
        switch (member.Shape)
        {
            case ShapeKind.Rectangle: case ShapeKind.Polygon:
                return ToMm(member.Points, cal);
            case ShapeKind.Band:
                var cl = ToMm(member.Points, cal);
                // A band needs at least two centerline points. PolygonMath.Band widens the
                // centerline by WidthMm after shifting it by BandOffsetMm.
                return cl.Count >= 2 ? PolygonMath.Band(cl, member.WidthMm, BandOffsetMm(member)) : [];
            case ShapeKind.Circle:
                if (RadiusMm(member, cal) is not double r || r <= 0) return [];
                // The circle is approximated by 64 points around the first drawn point.
                return PolygonMath.Circle(ToMm(member.Points, cal)[0], r, 64);
            default:
                return [];   // DirectArea は図形を持たない
        }
    }

    /// <summary>
    /// Right gives -WidthMm/2, Left gives +WidthMm/2, and any other Align gives 0. For example,
    /// width 180 with Right gives -90. Non-band shapes always give 0.
    /// </summary>
    public static double BandOffsetMm(Member member) =>
        member.Shape != ShapeKind.Band ? 0 :
        member.Align == BandAlign.Right ? -member.WidthMm / 2 :
        member.Align == BandAlign.Left ? member.WidthMm / 2 : 0;

    /// <summary>PDF 座標の輪郭。矩形・多角形は描いた点のまま、それ以外は mm の輪郭を PDF 座標へ戻す。</summary>
    public static List<PointF> OutlinePdf(Member member, PageCalibration? cal)
    {
        // Rectangles and polygons return a copy of the drawn points, so they have a PDF outline
        // even when the page is not calibrated.
        if (member.Shape is ShapeKind.Rectangle or ShapeKind.Polygon)
            return new List<PointF>(member.Points);
        var mm = OutlineMm(member, cal);
        if (mm.Count == 0 || cal is null) return [];
        var result = new List<PointF>(mm.Count);
        foreach (var point in mm)
        {
            if (cal.FromMm(new PointF((float)point.X, (float)point.Y)) is not PointF converted)
                return [];
            result.Add(converted);
        }
        return result;
    }

    /// <summary>
    /// The radius is the calibrated distance from the first point to the second. It is null when
    /// the shape is not a circle, when there are fewer than two points, or when cal is null.
    /// </summary>
    public static double? RadiusMm(Member member, PageCalibration? cal) =>
        member.Shape != ShapeKind.Circle || member.Points.Count < 2 ? null :
        cal?.DistanceMm(member.Points[0], member.Points[1]);

    /// <summary>
    /// Areas in mm² are divided by 1e6 to give m². For example, r = 500 gives π × 250000 / 1e6 ≈
    /// 0.785 m². A polygon outline needs at least three vertices.
    /// </summary>
    public static double AreaM2(Member member, PageCalibration? cal)
    {
        if (member.Shape == ShapeKind.DirectArea) return member.DirectAreaM2;
        if (member.Shape == ShapeKind.Circle)
            return RadiusMm(member, cal) is double r ? Math.PI * r * r / 1e6 : 0;
        var o = OutlineMm(member, cal);
        return o.Count >= 3 ? PolygonMath.Area(o) / 1e6 : 0;
    }

    /// <summary>
    /// Area × height in metres × Count. For example, 0.36 m² × 3000 mm × 2 gives 2.16 m³; a Count
    /// of 0 gives 0.
    /// </summary>
    public static double VolumeM3(Member member, PageCalibration? cal) =>
        AreaM2(member, cal) * (member.HeightMm / 1000.0) * member.Count;

    /// <summary>帯の中心線の長さ(m)。帯でなければ null。</summary>
    public static double? CenterlineLengthM(Member member, PageCalibration? cal)
    {
        if (member.Shape != ShapeKind.Band || cal is null) return null;
        var cl = ToMm(member.Points, cal);
        return cl.Count >= 2 ? PolygonMath.PolylineLength(cl) / 1000.0 : null;
    }

    /// <summary>帯の見付面積。中心線の長さ × 高さ(m²)。帯でなければ <see cref="AreaM2"/>。</summary>
    public static double FaceAreaM2(Member member, PageCalibration? cal) =>
        member.Shape != ShapeKind.Band ? AreaM2(member, cal) :
        CenterlineLengthM(member, cal) is double len ? len * member.HeightMm / 1000.0 : 0;

    /// <summary>開口の中心線(PDF 座標の折れ線)。開始位置から長さだけ進めた区間。
    /// 壁が帯として定義されていなければ空を返す。</summary>
    public static List<PointF> WallOpeningCenterline(Member wall, double offsetMm, double widthMm,
        PageCalibration? cal)
    {
        // Openings are positioned only along a band's centerline, so any other shape, or a missing
        // calibration, gives no line.
        if (wall.Shape != ShapeKind.Band || cal is null || !cal.IsCalibrated) return [];
        var cl = ToMm(wall.Points, cal);
        if (cl.Count < 2) return [];
        // Takes the stretch of the centerline that starts offsetMm from its beginning and runs
        // widthMm along it.
        var sub = PolygonMath.SubPolyline(cl, offsetMm, widthMm);
        var result = new List<PointF>(sub.Count);
        foreach (var point in sub)
        {
            if (cal.FromMm(new PointF((float)point.X, (float)point.Y)) is not PointF p) return [];
            result.Add(p);
        }
        return result;
    }

    /// <summary>PDF 座標の点が、壁の中心線上でどのオフセット(mm)に当たるか。</summary>
    public static double? OffsetAlongWall(Member wall, PointF pdfPoint, PageCalibration? cal)
    {
        if (wall.Shape != ShapeKind.Band || cal is null || !cal.IsCalibrated) return null;
        var cl = ToMm(wall.Points, cal);
        if (cl.Count < 2) return null;
        // The clicked point is converted to mm and then measured along the mm centerline by
        // PolygonMath.DistanceAlong.
        if (cal.ToMm(pdfPoint) is not PointF mm) return null;
        return PolygonMath.DistanceAlong(cl, new Pt(mm.X, mm.Y));
    }

    /// <summary>部材の下端・上端の mm 座標。所属 Floor の基準に部材のレベルを足す。</summary>
    public static (double bottom, double top) AbsoluteLevels(Member member, Floor? floor)
    {
        // A missing floor counts as level 0. With a Bottom basis the member extends upward from
        // the baseline; otherwise it hangs down from it. For example, floor 3000, level 0, height
        // 600 and a Top basis give (2400, 3000).
        double baseline = (floor?.LevelMm ?? 0) + member.LevelMm;
        return member.Basis == LevelBasis.Bottom
            ? (baseline, baseline + member.HeightMm)
            : (baseline - member.HeightMm, baseline);
    }

    /// <summary>
    /// All or nothing: a single failed conversion discards the whole list, so callers never see a
    /// partial outline.
    /// </summary>
    private static List<Pt> ToMm(IReadOnlyList<PointF> points, PageCalibration cal)
    {
        var result = new List<Pt>(points.Count);
        foreach (var point in points)
        {
            if (cal.ToMm(point) is not PointF mm) return [];
            result.Add(new Pt(mm.X, mm.Y));
        }
        return result;
    }

    /// <summary>対角の 2 点から矩形の 4 隅を作る。較正に回転があれば回転した座標系で作る。</summary>
    public static List<PointF> RectangleCorners(PointF a, PointF b, PageCalibration? cal)
    {
        // With no rotation, the corners come straight from the diagonal. Otherwise both points are
        // rotated into the calibration frame, the corners are built there, and each corner is
        // rotated back, so the sides follow the rotated frame instead of the page axes.
        if ((cal?.RotationRad ?? 0) == 0)
            return [new(a.X, a.Y), new(b.X, a.Y), new(b.X, b.Y), new(a.X, b.Y)];
        var a2 = cal!.Rotate(a);
        var b2 = cal.Rotate(b);
        return new PointF[] { new(a2.X, a2.Y), new(b2.X, a2.Y), new(b2.X, b2.Y), new(a2.X, b2.Y) }
            .Select(cal.RotateBack).ToList();
    }
}
