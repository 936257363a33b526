namespace ConcreteHelper.App.Model;

/// <summary>鉄筋の鋼種（SD295・SD345 など）。集計を鋼種で分ける。</summary>
public sealed class RebarSteel
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int Order { get; set; }

    public override string ToString() => Name;

    /// <summary>
    /// The first entry becomes the project's default steel, so the list is never empty.
    /// </summary>
    public static List<RebarSteel> Defaults() =>
    [
        new() { Name = "SD295", Order = 0 },
        new() { Name = "SD345", Order = 1 },
        new() { Name = "SD390", Order = 2 },
    ];
}
