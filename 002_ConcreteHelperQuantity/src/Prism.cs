namespace ConcreteHelper.Quantity;

/// <summary>
/// One input of the engine: a plan outline in mm, extruded from BottomMm up to TopMm.
/// </summary>
public sealed class Prism
{
    public Guid Id { get; init; }
    public IReadOnlyList<Pt> Outline { get; init; } = [];
    public double BottomMm { get; init; }
    public double TopMm { get; init; }
    public double HeightMm => TopMm - BottomMm;
    /// <summary>Opening face area (m²), compared with QuantityOptions.MinVoidFaceAreaM2 for voids.</summary>
    public double FaceAreaM2 { get; init; }
    /// <summary>Lower priority keeps the shared concrete; ties are broken by Order.</summary>
    public int Priority { get; init; }
    public int Order { get; init; }
    public bool Deduct { get; init; } = true;
    public bool CountFormwork { get; init; } = true;
}
