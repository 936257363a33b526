/*
 * Holds one project's rebar settings as editable properties with defaults: joint and anchor
 * factors, joint pitches, structure type, extra and opening bar options, a surcharge rate, and
 * concrete cover per part. CoverFor matches the kind's exact name, so 地中梁 gives 50 mm and 基礎 gives
 * 70 mm, while a null kind or any other name, such as その他, falls to OtherCoverMm (40 mm by
 * default).
 */
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Model;

/// <summary>
/// 物件ごとの鉄筋の設定（継手・定着の係数、かぶり、補強筋、割増率）。係数の既定は RebarRules の既定と同じ。
/// </summary>
public sealed class RebarSettings
{
    /// <summary>
    /// Starts as Guid.Empty until a default steel is set; templates whose SteelId is Guid.Empty use
    /// this one.
    /// </summary>
    public Guid DefaultSteelId { get; set; }
    /// <summary>重ね継手の長さ（d の倍数）。</summary>
    public double LapFactor { get; set; } = 40;
    public double AnchorFactor { get; set; } = 35;
    public double HookFactor { get; set; } = 6;
    /// <summary>横筋の継手の間隔（m）。D13 以下 / それより太い径。</summary>
    public double GeneralSmallPitchM { get; set; } = RebarJoints.GeneralSmallPitchM;
    /// <summary>
    /// Both pitch defaults come from the RebarJoints constants rather than literals.
    /// </summary>
    public double GeneralLargePitchM { get; set; } = RebarJoints.GeneralLargePitchM;
    /// <summary>この径（mm）以上は圧接。0 は圧接なし。</summary>
    public double WeldFromDMm { get; set; }
    public double ShearEndZoneFactor { get; set; } = 1.5;
    public StructureType Structure { get; set; } = StructureType.Frame;
    public double BeamEndRatio { get; set; } = 0.25;
    /// <summary>
    /// Each Count flag switches a bar group on or off; the matching options below keep their values
    /// while the flag is off.
    /// </summary>
    public bool CountWallExtraBars { get; set; } = true;
    public RebarWallExtra WallExtra { get; set; } = RebarWallExtra.Standard;
    public bool CountOpeningBars { get; set; } = true;
    public RebarOpening Opening { get; set; } = RebarOpening.Standard;
    /// <summary>発注量に掛ける割増率（1.04 = 4 % 増）。</summary>
    public double SurchargeRate { get; set; } = 1.04;

    /// <summary>かぶり厚さ（mm）。部位ごと。</summary>
    public double ColumnCoverMm { get; set; } = 40;
    /// <summary>
    /// The seven covers are separate properties, so a kind name is mapped to one of them only
    /// through CoverFor.
    /// </summary>
    public double BeamCoverMm { get; set; } = 40;
    public double FoundationBeamCoverMm { get; set; } = 50;
    public double WallCoverMm { get; set; } = 30;
    public double SlabCoverMm { get; set; } = 30;
    public double FootingCoverMm { get; set; } = 70;
    public double OtherCoverMm { get; set; } = 40;

    /// <summary>
    /// The cover follows the kind's name, like RebarCalculator.PartOf, so a renamed or unknown
    /// kind (or none) takes OtherCoverMm.
    /// </summary>
    public double CoverFor(MemberKind? kind) => kind?.Name switch
    {
        "柱" => ColumnCoverMm, "梁" => BeamCoverMm, "地中梁" => FoundationBeamCoverMm,
        "壁" => WallCoverMm, "スラブ" => SlabCoverMm, "基礎" => FootingCoverMm,
        _ => OtherCoverMm,
    };
}
