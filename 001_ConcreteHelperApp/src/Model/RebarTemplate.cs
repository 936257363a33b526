/*
 * A bar arrangement for one member kind: its lines, its steel (Guid.Empty meaning the project
 * default), and whether joints are counted. Defaults builds one sample per kind found by exact
 * name in the given list. Each sample line is built either by Bars, a fixed count of bars, or by
 * Pitch, bars at a spacing in mm with optional layers and hooks. Face says top, bottom or none,
 * and Zone says whether a line covers the whole member or only its ends or centre, which is how
 * the beam samples give different counts at ends and centre. Because Order is taken from the list
 * length, a skipped kind leaves no gap in the numbering.
 */
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Model;

/// <summary>配筋リスト。部位種別ごとの配筋（主筋・帯筋・縦横筋…）を行で持つ。</summary>
public sealed class RebarTemplate
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid KindId { get; set; }
    /// <summary>Guid.Empty は物件の既定の鋼種。</summary>
    public Guid SteelId { get; set; }
    /// <summary>
    /// Init-only, but the list itself stays mutable, so lines are edited in place.
    /// </summary>
    public List<RebarLine> Lines { get; init; } = [];
    /// <summary>継手を数えない（短い部材・機械式継手など）。</summary>
    public bool NoJoint { get; set; }
    public int Order { get; set; }

    public override string ToString() => Name;

    /// <summary>
    /// One sample arrangement for each default kind that the rebar engine computes (階段 and
    /// その他 have none). A kind name missing from the list is skipped.
    /// </summary>
    public static List<RebarTemplate> Defaults(IReadOnlyList<MemberKind> kinds)
    {
        // Local constants only shorten the sample lines below.
        const RebarFace Top = RebarFace.Top, Bottom = RebarFace.Bottom, None = RebarFace.None;
        const RebarZone All = RebarZone.All, End = RebarZone.End, Center = RebarZone.Center;
        // Bars sets Count and leaves PitchMm unset.
        static RebarLine Bars(RebarRole role, RebarFace face, RebarZone zone, int count, string size)
            => new() { Role = role, Face = face, Zone = zone, Count = count, Size = size };
        // Pitch sets PitchMm instead of Count, with one layer and no hook unless given.
        static RebarLine Pitch(RebarRole role, RebarFace face, RebarZone zone, string size, double pitch,
            int layers = 1, bool hook = false)
            => new() { Role = role, Face = face, Zone = zone, Size = size, PitchMm = pitch, Layers = layers, Hook = hook };

        List<RebarTemplate> list = [];
        void Add(string kind, string name, params RebarLine[] lines)
        {
            // The first kind with exactly this name wins; if none matches, the sample is dropped.
            // For example, with 基礎 missing, 地中梁 takes Order 1.
            if (kinds.FirstOrDefault(k => k.Name == kind) is { } k)
                list.Add(new RebarTemplate { Name = name, KindId = k.Id, Lines = [.. lines], Order = list.Count });
        }

        // Ties use a pitch of 100 mm in the end zones and 150 mm in the centre, both with hooks.
        Add("柱", "柱 600角 12-D22",
            Bars(RebarRole.Main, None, All, 12, "D22"),
            Pitch(RebarRole.Shear, None, End, "D10", 100, hook: true),
            Pitch(RebarRole.Shear, None, Center, "D10", 150, hook: true));
        Add("基礎", "基礎 D13@200 縦横",
            Pitch(RebarRole.ShortSpan, Bottom, All, "D13", 200),
            Pitch(RebarRole.LongSpan, Bottom, All, "D13", 200));
        // Top and bottom counts mirror each other: 5 and 3 on top (end, centre), 3 and 5 at the
        // bottom.
        Add("地中梁", "地中梁 450×800 5-D22",
            Bars(RebarRole.Main, Top, End, 5, "D22"), Bars(RebarRole.Main, Top, Center, 3, "D22"),
            Bars(RebarRole.Main, Bottom, End, 3, "D22"), Bars(RebarRole.Main, Bottom, Center, 5, "D22"),
            Pitch(RebarRole.Shear, None, End, "D13", 150, hook: true),
            Pitch(RebarRole.Shear, None, Center, "D13", 200, hook: true),
            Bars(RebarRole.Waist, None, All, 4, "D10"),
            Pitch(RebarRole.Spacer, None, All, "D10", 1000));
        // Same layout as the foundation beam with fewer bars: 4 and 2 on top, 2 and 4 at the
        // bottom.
        Add("梁", "大梁 400×600 4-D22",
            Bars(RebarRole.Main, Top, End, 4, "D22"), Bars(RebarRole.Main, Top, Center, 2, "D22"),
            Bars(RebarRole.Main, Bottom, End, 2, "D22"), Bars(RebarRole.Main, Bottom, Center, 4, "D22"),
            Pitch(RebarRole.Shear, None, End, "D10", 100, hook: true),
            Pitch(RebarRole.Shear, None, Center, "D10", 200, hook: true),
            Bars(RebarRole.Waist, None, All, 2, "D10"),
            Pitch(RebarRole.Spacer, None, All, "D10", 1000));
        // Two layers in each direction give the double bar arrangement named in the title.
        Add("壁", "壁 t=180 D10@200 ダブル",
            Pitch(RebarRole.Vertical, None, All, "D10", 200, layers: 2),
            Pitch(RebarRole.Horizontal, None, All, "D10", 200, layers: 2));
        // Short span bars are at 200 mm and long span bars at 250 mm, on both faces.
        Add("スラブ", "スラブ t=150 D10@200",
            Pitch(RebarRole.ShortSpan, Top, All, "D10", 200), Pitch(RebarRole.ShortSpan, Bottom, All, "D10", 200),
            Pitch(RebarRole.LongSpan, Top, All, "D10", 250), Pitch(RebarRole.LongSpan, Bottom, All, "D10", 250));
        return list;
    }
}
