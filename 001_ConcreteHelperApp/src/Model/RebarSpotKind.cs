/*
 * A kind of reinforcement mark given by bar size, bars per spot and bar length. ToType passes
 * those four values with the name to the quantity engine as a RebarSpotType. Defaults gives three
 * D13 kinds with fixed colours, in Order 0 to 2.
 */
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Model;

/// <summary>補強筋の種類。1 か所あたりの本数と 1 本の長さで質量を出す。</summary>
public sealed class RebarSpotKind
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// New kinds start with RebarSizes.Default.
    /// </summary>
    public string Size { get; set; } = RebarSizes.Default;
    public int BarsPerSpot { get; set; } = 2;
    public double LengthMm { get; set; } = 1000;
    /// <summary>図面の印の色。</summary>
    public Color Color { get; set; } = Color.OrangeRed;
    public int Order { get; set; }

    public override string ToString() => Name;

    /// <summary>
    /// For example スラブ出隅補強 passes 5 bars of 2000 mm each, that is 10 m of D13 per mark.
    /// </summary>
    public RebarSpotType ToType() => new(Name, Size, BarsPerSpot, LengthMm);

    public static List<RebarSpotKind> Defaults() =>
    [
        new() { Name = "スラブ出隅補強", Size = "D13", BarsPerSpot = 5, LengthMm = 2000,
            Color = Color.FromArgb(220, 60, 40), Order = 0 },
        new() { Name = "スラブ開口補強", Size = "D13", BarsPerSpot = 4, LengthMm = 1500,
            Color = Color.FromArgb(230, 140, 20), Order = 1 },
        new() { Name = "人通口補強", Size = "D13", BarsPerSpot = 4, LengthMm = 1200,
            Color = Color.FromArgb(150, 60, 190), Order = 2 },
    ];
}
