namespace ConcreteHelper.Quantity;

/// <summary>Where a prism's formwork lies: side segments and bottom regions, in mm.</summary>
public sealed record FormworkFaces(IReadOnlyList<Segment> Sides, IReadOnlyList<IReadOnlyList<Pt>> Bottoms);
