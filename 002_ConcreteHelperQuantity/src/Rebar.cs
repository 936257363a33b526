/*
 * Holds a fixed table of deformed bar sizes, each with a name, a diameter in mm and a mass in
 * kg/m, and looks them up by name. Find trims and upper-cases the input before an exact match, so
 * " d13" finds D13. MassKgPerM and DMm return 0 for an unknown or blank name instead of failing.
 */
namespace ConcreteHelper.Quantity;

/// <summary>異形棒鋼。呼び名・直径 mm・単位質量 kg/m</summary>
public readonly record struct RebarSize(string Name, double DMm, double MassKgPerM)
{
    public override string ToString() => Name;
}

public static class RebarSizes
{
    public const string Default = "D13";

    /// <summary>JIS G 3112 の異形棒鋼</summary>
    public static IReadOnlyList<RebarSize> All { get; } =
    [
        new RebarSize("D10", 10.0, 0.56),
        new RebarSize("D13", 13.0, 0.995),
        new RebarSize("D16", 16.0, 1.56),
        new RebarSize("D19", 19.0, 2.25),
        new RebarSize("D22", 22.0, 3.04),
        new RebarSize("D25", 25.0, 3.98),
        new RebarSize("D29", 29.0, 5.04),
        new RebarSize("D32", 32.0, 6.23),
        new RebarSize("D35", 35.0, 7.51),
        new RebarSize("D38", 38.0, 8.95),
        new RebarSize("D41", 41.0, 10.5),
    ];

    /// <summary>
    /// Static initializers run in text order, so this depends on All being declared above it.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = All.Select(s => s.Name).ToList();

    public static RebarSize? Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var n = name.Trim().ToUpperInvariant();
        // Linear search over the table, returning the first exact match.
        foreach (var s in All) if (s.Name == n) return s;
        return null;
    }

    public static double MassKgPerM(string name) => Find(name)?.MassKgPerM ?? 0;
    public static double DMm(string name) => Find(name)?.DMm ?? 0;
}
