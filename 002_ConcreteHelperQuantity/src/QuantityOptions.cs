namespace ConcreteHelper.Quantity;

/// <summary>Settings of one engine run.</summary>
public sealed class QuantityOptions
{
    /// <summary>Overlaps narrower than this (mm) are not deducted; strips as narrow left beside a void are dropped.</summary>
    public double ToleranceMm { get; init; } = 1.0;
    /// <summary>Voids whose face area (m²) is not above this are ignored; 0 or less keeps every void.</summary>
    public double MinVoidFaceAreaM2 { get; init; }
    /// <summary>Ground level (mm).</summary>
    public double GlLevelMm { get; init; }
    public bool CountGroundContactBottom { get; init; }
    public bool CountUndergroundSides { get; init; } = true;
}
