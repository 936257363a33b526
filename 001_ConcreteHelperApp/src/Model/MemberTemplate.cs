/*
 * A named preset of kind, band width, height, level basis, level and optional grade and formwork
 * type. ApplyTo writes the preset onto an existing member, leaving its points and flags as they
 * are. Defaults builds six presets and finds their kinds by name in the list passed in.
 */
using ConcreteHelper.App.Pdf;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Model;

/// <summary>手入力の入口を減らす頻出部材テンプレート(柱 600角・大梁 400×600 など)。</summary>
public sealed class MemberTemplate
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid KindId { get; set; }
    public double WidthMm { get; set; }              // 帯なら帯幅(正方形部材は 0)
    /// <summary>
    /// Defaults to 3000 mm.
    /// </summary>
    public double HeightMm { get; set; } = 3000;
    public LevelBasis Basis { get; set; }
    public double LevelMm { get; set; }
    public Guid ConcreteGradeId { get; set; }        // 設定されていれば適用。なければ触らない
    public Guid FormworkTypeId { get; set; }
    public int Order { get; set; }

    public override string ToString() => Name;

    /// <summary>種類・寸法・高さ・上端下端を部材に当てる。幾何(帯幅以外)・フラグには触れない。</summary>
    public void ApplyTo(Member member)
    {
        member.KindId = KindId;
        // The width is applied only to bands and only when it is above 0, so presets with width 0
        // leave the member's width alone.
        if (member.Shape == ShapeKind.Band && WidthMm > 0) member.WidthMm = WidthMm;
        member.HeightMm = HeightMm;
        member.Basis = Basis;
        member.LevelMm = LevelMm;
        // Guid.Empty means not set, in which case the member keeps its current grade and formwork
        // type.
        if (ConcreteGradeId != Guid.Empty) member.ConcreteGradeId = ConcreteGradeId;
        if (FormworkTypeId != Guid.Empty) member.FormworkTypeId = FormworkTypeId;
    }

    /// <summary>最初から置く小さな見本。</summary>
    public static List<MemberTemplate> Defaults(IReadOnlyList<MemberKind> kinds)
    {
        // Matches the kind name exactly and falls back to the first kind. An empty kinds list
        // makes kinds[0] throw.
        Guid Kind(string name) => kinds.FirstOrDefault(k => k.Name == name)?.Id ?? kinds[0].Id;
        // No default preset sets a grade or formwork type, so applying one never changes those.
        // Beams and slabs use a Top basis; columns and walls use Bottom.
        return
        [
            new() { Name = "柱 600角", KindId = Kind("柱"), WidthMm = 0, HeightMm = 3000,
                Basis = LevelBasis.Bottom, LevelMm = 0, Order = 0 },
            new() { Name = "壁 t=180", KindId = Kind("壁"), WidthMm = 180, HeightMm = 3000,
                Basis = LevelBasis.Bottom, LevelMm = 0, Order = 1 },
            new() { Name = "大梁 400×600", KindId = Kind("梁"), WidthMm = 400, HeightMm = 600,
                Basis = LevelBasis.Top, LevelMm = 0, Order = 2 },
            new() { Name = "小梁 300×500", KindId = Kind("梁"), WidthMm = 300, HeightMm = 500,
                Basis = LevelBasis.Top, LevelMm = 0, Order = 3 },
            new() { Name = "スラブ t=150", KindId = Kind("スラブ"), WidthMm = 0, HeightMm = 150,
                Basis = LevelBasis.Top, LevelMm = 0, Order = 4 },
            new() { Name = "地中梁 450×800", KindId = Kind("地中梁"), WidthMm = 450, HeightMm = 800,
                Basis = LevelBasis.Top, LevelMm = 0, Order = 5 },
        ];
    }
}
