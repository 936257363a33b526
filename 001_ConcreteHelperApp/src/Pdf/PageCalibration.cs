using System.Text.Json.Serialization;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Pdf;

/// <summary>
/// One page's calibration: the skew (a line meant to be horizontal), the X and Y reference lengths,
/// and the alignment to building coordinates. Page points are PDF points from the top-left corner,
/// Y down; mm are real lengths with Y up.
/// </summary>
public sealed class PageCalibration
{
    public PointF? SkewA { get; set; }
    public PointF? SkewB { get; set; }
    public CalibrationReference? ReferenceX { get; set; }
    public CalibrationReference? ReferenceY { get; set; }
    public PageAlignment? Alignment { get; set; }

    /// <summary>
    /// Skew angle of the horizontal line in page coordinates (Y down), in (−90°, 90°] whichever end
    /// was picked first; 0 without skew.
    /// </summary>
    [JsonIgnore]
    public double RotationRad => SkewA is { } a && SkewB is { } b && (a.X != b.X || a.Y != b.Y)
        ? (Math.Atan2(b.Y - a.Y, b.X - a.X) is var r && r > Math.PI / 2 ? r - Math.PI : r <= -Math.PI / 2 ? r + Math.PI : r) : 0;

    /// <summary>At least one reference length is set. A missing axis takes the other axis's scale.</summary>
    [JsonIgnore]
    public bool IsCalibrated => ScaleOf(ReferenceX, CalibrationAxis.X) is not null || ScaleOf(ReferenceY, CalibrationAxis.Y) is not null;

    [JsonIgnore]
    public bool IsAligned => Transform.IsAligned;

    /// <summary>Page mm to building coordinates; Identity until the page is calibrated and aligned.</summary>
    [JsonIgnore]
    public BuildingTransform Transform =>
        Alignment is { } al && ToMm(al.First.Page) is { } a && ToMm(al.Second.Page) is { } b
            ? BuildingTransform.FromAnchors(new Pt(a.X, a.Y), new Pt(b.X, b.Y),
                new Pt(al.First.XMm, al.First.YMm), new Pt(al.Second.XMm, al.Second.YMm)) ?? BuildingTransform.Identity
            : BuildingTransform.Identity;

    /// <summary>Real mm per PDF point along the rotated X and Y axes.</summary>
    [JsonIgnore]
    public double? ScaleX => ScaleOf(ReferenceX, CalibrationAxis.X) ?? ScaleOf(ReferenceY, CalibrationAxis.Y);

    [JsonIgnore]
    public double? ScaleY => ScaleOf(ReferenceY, CalibrationAxis.Y) ?? ScaleOf(ReferenceX, CalibrationAxis.X);

    public void SetSkew(PointF a, PointF b) { SkewA = a; SkewB = b; }

    public void ClearSkew() { SkewA = null; SkewB = null; }

    public void SetReference(CalibrationAxis axis, PointF a, PointF b, double actualMm)
    {
        var reference = new CalibrationReference { A = a, B = b, ActualMm = actualMm };
        if (axis == CalibrationAxis.X) ReferenceX = reference; else ReferenceY = reference;
    }

    public void ClearReference(CalibrationAxis axis)
    {
        if (axis == CalibrationAxis.X) ReferenceX = null; else ReferenceY = null;
    }

    /// <summary>Sets the alignment; false leaves it unchanged when the anchors give no direction.</summary>
    public bool SetAlignment(AlignmentAnchor first, AlignmentAnchor second)
    {
        var old = Alignment;
        Alignment = new PageAlignment { First = first, Second = second };
        if (IsAligned) return true;
        Alignment = old;
        return false;
    }

    public void ClearAlignment() => Alignment = null;

    public PointF Rotate(PointF p)
    {
        double r = RotationRad, c = Math.Cos(r), s = Math.Sin(r);
        return new PointF((float)(p.X * c + p.Y * s), (float)(-p.X * s + p.Y * c));
    }

    public PointF RotateBack(PointF p)
    {
        double r = RotationRad, c = Math.Cos(r), s = Math.Sin(r);
        return new PointF((float)(p.X * c - p.Y * s), (float)(p.X * s + p.Y * c));
    }

    /// <summary>Page point to mm (Y up); null until calibrated.</summary>
    public PointF? ToMm(PointF pdfPoint)
    {
        if (ScaleX is not double sx || ScaleY is not double sy) return null;
        var r = Rotate(pdfPoint);
        return new PointF((float)(r.X * sx), (float)(-r.Y * sy));
    }

    /// <summary>mm (Y up) back to a page point; null until calibrated.</summary>
    public PointF? FromMm(PointF mmPoint)
    {
        if (ScaleX is not double sx || ScaleY is not double sy) return null;
        return RotateBack(new PointF((float)(mmPoint.X / sx), (float)(-mmPoint.Y / sy)));
    }

    public double? DistanceMm(PointF a, PointF b)
    {
        if (ToMm(a) is not PointF ma || ToMm(b) is not PointF mb) return null;
        double dx = mb.X - ma.X, dy = mb.Y - ma.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// The reference's real length over its paper length along the axis, measured after the skew
    /// rotation as ReferenceDimensionDialog shows it.
    /// </summary>
    private double? ScaleOf(CalibrationReference? reference, CalibrationAxis axis)
    {
        if (reference is null || reference.ActualMm <= 0) return null;
        var ra = Rotate(reference.A);
        var rb = Rotate(reference.B);
        double d = axis == CalibrationAxis.X ? Math.Abs(rb.X - ra.X) : Math.Abs(rb.Y - ra.Y);
        if (d < 1e-6) d = Math.Sqrt((rb.X - ra.X) * (rb.X - ra.X) + (rb.Y - ra.Y) * (rb.Y - ra.Y));
        return d < 1e-6 ? null : reference.ActualMm / d;
    }
}

/// <summary>Two picked page points and the real length between them along one axis.</summary>
public sealed class CalibrationReference
{
    public PointF A { get; set; }
    public PointF B { get; set; }
    public double ActualMm { get; set; }
}

/// <summary>The two anchors that align a page to the building coordinates.</summary>
public sealed class PageAlignment
{
    public AlignmentAnchor First { get; init; } = new();
    public AlignmentAnchor Second { get; init; } = new();
}

/// <summary>A building coordinate (mm) and the page point picked for it.</summary>
public sealed record AlignmentAnchor
{
    public double XMm { get; init; }
    public double YMm { get; init; }
    public PointF Page { get; init; }
}
