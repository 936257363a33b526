using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Pdf;

public sealed class PageCalibration
{
    public bool IsCalibrated => false;
    public bool IsAligned => Alignment is not null;
    public PageAlignment? Alignment { get; set; }
    public BuildingTransform Transform => BuildingTransform.Identity;
    public double RotationRad { get; set; }
    public PointF? ToMm(PointF pdfPoint) => null;
    public PointF? FromMm(PointF mmPoint) => null;
    public double? DistanceMm(PointF a, PointF b) => null;
    public PointF Rotate(PointF p) => p;
    public PointF RotateBack(PointF p) => p;
}

public sealed class PageAlignment
{
    public AlignmentAnchor First { get; init; } = new();
    public AlignmentAnchor Second { get; init; } = new();
}

public sealed record AlignmentAnchor
{
    public double XMm { get; init; }
    public double YMm { get; init; }
}
