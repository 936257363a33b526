namespace ConcreteHelper.App.Model;

/// <summary>打設区画。部材を打設の単位（工区・打設日）にまとめる。</summary>
public sealed class PourZone
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>打設日。null は未定。</summary>
    public DateTime? Date { get; set; }
    /// <summary>打設区画の表示で部材を塗る色。</summary>
    public Color Color { get; set; } = Color.SteelBlue;
    public string Memo { get; set; } = "";
    public int Order { get; set; }

    public override string ToString() => Date is { } d ? $"{Name}（{d:yyyy/MM/dd}）" : Name;

    /// <summary>
    /// Empty: a new project does not manage pour zones until the user adds one, so the member
    /// dialog and the pour-zone table stay hidden until then.
    /// </summary>
    public static List<PourZone> Defaults() => [];
}
