/*
 * Describes one rebar entry: role, size name, face, zone, and either a count or a pitch, plus a
 * layer count, a hook flag and a memo. Static helpers map the role, face and zone enums to
 * Japanese labels and group roles into opening and wall-extra reinforcement. Describe joins those
 * labels into a one-line summary, and Clone copies all nine properties into a new instance.
 */
namespace ConcreteHelper.Quantity;

/// <summary>1本の鉄筋の指定</summary>
public sealed class RebarLine
{
    public RebarRole Role { get; set; }
    /// <summary>
    /// Stored as a name, not a RebarSize; the RebarSizes lookups give diameter and mass 0 for a
    /// name not in the table.
    /// </summary>
    public string Size { get; set; } = RebarSizes.Default;

    /// <summary>上端/下端</summary>
    public RebarFace Face { get; set; }

    /// <summary>全長/端部/中央</summary>
    public RebarZone Zone { get; set; }

    /// <summary>本数。0 = 間隔から割る</summary>
    public int Count { get; set; }

    /// <summary>間隔 mm</summary>
    public double PitchMm { get; set; }

    /// <summary>段数。0/1 = 1段</summary>
    public int Layers { get; set; } = 1;

    /// <summary>フック有り</summary>
    public bool Hook { get; set; }

    public string Memo { get; set; } = "";

    /// <summary>
    /// Any role without its own case falls back to the enum member name.
    /// </summary>
    public static string RoleName(RebarRole role) => role switch
    {
        RebarRole.Main           => "主筋",
        RebarRole.Shear          => "せん断補強筋",
        RebarRole.Waist          => "腹筋",
        RebarRole.Spacer         => "幅止め筋",
        RebarRole.Vertical       => "縦筋",
        RebarRole.Horizontal     => "横筋",
        RebarRole.ShortSpan      => "短辺方向",
        RebarRole.LongSpan       => "長辺方向",
        RebarRole.OpeningVertical   => "開口補強筋 縦",
        RebarRole.OpeningHorizontal => "開口補強筋 横",
        RebarRole.OpeningDiagonal   => "開口補強筋 斜め",
        RebarRole.WallJunction      => "交差部補強筋",
        RebarRole.WallEndVertical   => "端部補強筋 縦",
        RebarRole.WallEndHorizontal => "端部補強筋 横",
        RebarRole.Spot           => "補強筋",
        RebarRole.OpeningDeduction => "開口の控除",
        _ => role.ToString(),
    };

    /// <summary>開口補強筋</summary>
    public static bool IsOpening(RebarRole role) =>
        role is RebarRole.OpeningVertical or RebarRole.OpeningHorizontal or RebarRole.OpeningDiagonal;

    /// <summary>壁の交差部と端部</summary>
    public static bool IsWallExtra(RebarRole role) =>
        role is RebarRole.WallJunction or RebarRole.WallEndVertical or RebarRole.WallEndHorizontal;

    /// <summary>自動算定で作る補強筋（開口・壁の交差部と端部）</summary>
    public static bool IsAutomatic(RebarRole role) => IsOpening(role) || IsWallExtra(role);

    /// <summary>
    /// Any face other than Top or Bottom gives an empty label, which Describe then drops.
    /// </summary>
    public static string FaceName(RebarFace face) => face switch
    {
        RebarFace.Top => "上端", RebarFace.Bottom => "下端", _ => "",
    };

    /// <summary>
    /// Every zone other than End or Center reads as full length.
    /// </summary>
    public static string ZoneName(RebarZone zone) => zone switch
    {
        RebarZone.End => "端部", RebarZone.Center => "中央", _ => "全長",
    };

    /// <summary>「上端 端部 2-D13」「縦 @200」</summary>
    public string Describe()
    {
        // Empty labels are filtered out so they leave no stray spaces; Top with End gives "上端 端部",
        // and a full-length zone with no face label gives "".
        string where = string.Join(" ", new[] { FaceName(Face), Zone == RebarZone.All ? "" : ZoneName(Zone) }
            .Where(s => s.Length > 0));
        // Count wins over pitch: Count 2 with D13 gives "2-D13"; Count 0 with pitch 200 gives
        // "D13@200"; if both are 0, only the size name is shown.
        string size = Count > 0 ? $"{Count}-{Size}"
            : PitchMm > 0 ? $"{Size}@{PitchMm:0.#}" : Size;
        // Layers 0 or 1 add nothing, which matches the single-layer meaning of those values.
        string layers = Layers >= 2 ? $" ×{Layers}" : "";
        // Replace collapses the double space left by an empty location part, so "主筋  2-D13"
        // becomes "主筋 2-D13".
        return $"{RoleName(Role)} {where} {size}{layers}".Replace("  ", " ").Trim();
    }

    public RebarLine Clone() => new()
    {
        Role = Role, Face = Face, Zone = Zone, Size = Size,
        Count = Count, PitchMm = PitchMm, Layers = Layers,
        Hook = Hook, Memo = Memo,
    };
}
