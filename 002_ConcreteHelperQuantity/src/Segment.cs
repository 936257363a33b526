namespace ConcreteHelper.Quantity;

/// <summary>A side face seen in plan: the segment from A to B (mm) and its face area (m²).</summary>
public readonly record struct Segment(Pt A, Pt B, double AreaM2);
