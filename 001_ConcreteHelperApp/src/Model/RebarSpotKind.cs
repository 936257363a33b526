using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Model;

public sealed class RebarSpotKind
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Size { get; set; } = "";
    public int BarsPerSpot { get; set; }
    public double LengthMm { get; set; }
    public Color Color { get; set; }
    public int Order { get; set; }
    public RebarSpotType ToType() => throw new NotImplementedException();
    public static List<RebarSpotKind> Defaults() => [];
}
