/*
 * Immutable records describe a reinforced part's dimensions and openings, and each computed bar
 * line, whose length terms join into a readable note.
 */
namespace ConcreteHelper.Quantity;

/// <summary>
/// Sizes are in millimetres; unset dimensions default to zero, cover to 40.
/// </summary>
public readonly record struct RebarShape(
    RebarPart Part,
    double WidthMm = 0,
    double DepthMm = 0,
    double HeightMm = 0,
    double LengthMm = 0,
    double ShortSpanMm = 0,
    double LongSpanMm = 0,
    double CoverMm = 40,
    int Count = 1,
    bool Lowest = false,
    IReadOnlyList<RebarOpeningSize>? Openings = null);

public readonly record struct RebarOpeningSize(double LengthMm, double HeightMm);

public readonly record struct RebarTerm(string Name, double LengthM)
{
	public override string ToString() => $"{Name} {LengthM:0.000}";
}

public sealed record RebarBar(
	RebarRole Role,
	RebarFace Face,
	RebarZone Zone,
	string Size,
	double Bars,
	double LengthM,
	double JointPlaces,
	double MassKg)
{
	/// <summary>
	/// Four bars of 2.5 m give 10 m.
	/// </summary>
	public double TotalLengthM => Bars * LengthM;
	public IReadOnlyList<RebarTerm> Terms { get; init; } = [];
	public string CountNote { get; init; } = "";
	public string Label { get; init; } = "";
	/// <summary>
	/// Empty without terms; otherwise e.g. "A 1.200 ＋ B 0.300".
	/// </summary>
	public string LengthNote => Terms.Count == 0 ? "" : string.Join(" ＋ ", Terms.Select(t => t.ToString()));
}
