namespace ConcreteHelper.Quantity;

/// <summary>
/// A geometric overlap between two primitives, where the volume of one
/// primitive is deducted by another.
/// </summary>
public sealed record Overlap(Guid DeductedId, Guid DeductedById, double AreaM2, double HeightM, double VolumeM3);
