/*
 * Master record for member kinds: display name, prefix, priority, colour, default formwork type
 * and a normal rebar weight range per m³. Defaults builds the starting set of eight kinds.
 */
using System.Drawing;
using ConcreteHelper.Quantity;
using ConcreteHelper.App.Pdf;

namespace ConcreteHelper.App.Model;

/// <summary>種類マスタ(柱・梁・壁・スラブ…)。重複しているときの優先順位を持つ。</summary>
public sealed class MemberKind
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// The default prefix matches the one used by the last default kind.
    /// </summary>
    public string Prefix { get; set; } = "X";
    public int Priority { get; set; }                 // 小さいほど優先
    public Color Color { get; set; } = Color.Gray;
    /// <summary>
    /// Left as Guid.Empty in every default kind.
    /// </summary>
    public Guid DefaultFormworkTypeId { get; set; }
    /// <summary>
    /// The last two default kinds set neither bound, so their range stays 0 to 0.
    /// </summary>
    public double RebarRatioMinKgPerM3 { get; set; }          // 通常重量下限 kg/m3
    public double RebarRatioMaxKgPerM3 { get; set; }          // 通常重量上限 kg/m3

    public override string ToString() => Name;

    /// <summary>
    /// Priorities run 1 to 8 in list order. Every call creates new Ids, so kinds from separate
    /// calls never share an Id.
    /// </summary>
    public static List<MemberKind> Defaults() =>
    [
        new() { Name = "柱",     Prefix = "C",  Priority = 1, Color = Color.FromArgb(214, 64, 58),
            RebarRatioMinKgPerM3 = 150, RebarRatioMaxKgPerM3 = 250 },
        new() { Name = "基礎", Prefix = "F",  Priority = 2, Color = Color.FromArgb(140, 96, 56),
            RebarRatioMinKgPerM3 = 60, RebarRatioMaxKgPerM3 = 120 },
        new() { Name = "地中梁",    Prefix = "FG", Priority = 3, Color = Color.FromArgb(226, 132, 40),
            RebarRatioMinKgPerM3 = 150, RebarRatioMaxKgPerM3 = 250 },
        new() { Name = "梁", Prefix = "G",  Priority = 4, Color = Color.FromArgb(40, 110, 210),
            RebarRatioMinKgPerM3 = 150, RebarRatioMaxKgPerM3 = 250 },
        new() { Name = "壁",     Prefix = "W",  Priority = 5, Color = Color.FromArgb(38, 150, 88),
            RebarRatioMinKgPerM3 = 60, RebarRatioMaxKgPerM3 = 120 },
        new() { Name = "スラブ", Prefix = "S",  Priority = 6, Color = Color.FromArgb(60, 175, 205),
            RebarRatioMinKgPerM3 = 60, RebarRatioMaxKgPerM3 = 120 },
        new() { Name = "階段",   Prefix = "ST", Priority = 7, Color = Color.FromArgb(140, 88, 190) },
        new() { Name = "その他", Prefix = "X",  Priority = 8, Color = Color.FromArgb(120, 124, 130) },
    ];
}
