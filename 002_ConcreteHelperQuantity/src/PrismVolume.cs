namespace ConcreteHelper.Quantity;

/// <summary>Volumes of one prism (m³): as drawn, deducted by overlaps and openings, and what remains.</summary>
public sealed record PrismVolume(Guid Id, double GrossM3, double DeductedM3, double NetM3);
