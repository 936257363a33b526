/*
 * Builds the rebar settings form in three groups separated by NextColumn: joint and anchorage
 * factors with structure, default steel and surcharge; cover per member kind; and the wall corner
 * and opening extra bars. Each field gets the current value from project.Rebar and a setter lambda
 * that writes the accepted value back through s. Where needed, a field also gets a check with its
 * message.
 */
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Dialogs.RebarDialogs;

/// <summary>鉄筋の設定（継手・定着の係数、かぶり、壁と開口の補強筋、割増率）。</summary>
public sealed class RebarSettingsDialog : FieldsDialog
{
    public RebarSettingsDialog(ConcreteProject project) : base("鉄筋の設定")
    {
        RebarSettings s = project.Rebar;
        // The three messages are shared by every field whose check they describe: strictly
        // positive, non-negative, and non-negative integer.
        const string positive = "0 より大きい数値を入力してください。";
        const string zeroOrMore = "0 以上の数値を入力してください。";
        const string count = "0 以上の整数を入力してください。";
        // Bar size names used as both label and value, shared by the two size choices below.
        var sizes = RebarSizes.Names.Select(n => (n, n)).ToList();

        AddSection("継手・定着");
        AddNumber("重ね継手 (d の倍数):", s.LapFactor, v => s.LapFactor = v, v => v >= 0, zeroOrMore);
        AddNumber("定着 (d の倍数):", s.AnchorFactor, v => s.AnchorFactor = v, v => v >= 0, zeroOrMore);
        AddNumber("フック (d の倍数):", s.HookFactor, v => s.HookFactor = v, v => v >= 0, zeroOrMore);
        // Joint pitches must be positive, while the d multiples above may be 0.
        AddNumber("継手の間隔 D13 以下 (m):", s.GeneralSmallPitchM, v => s.GeneralSmallPitchM = v, v => v > 0, positive);
        AddNumber("継手の間隔 D16 以上 (m):", s.GeneralLargePitchM, v => s.GeneralLargePitchM = v, v => v > 0, positive);
        // Per its label, 0 means no size switches to 圧接.
        AddNumber("この径から圧接 (mm, 0 はなし):", s.WeldFromDMm, v => s.WeldFromDMm = v, v => v >= 0, zeroOrMore);
        AddNumber("帯筋の端部区間 (せいの倍数):", s.ShearEndZoneFactor, v => s.ShearEndZoneFactor = v, v => v >= 0, zeroOrMore);
        // This is the only field with an upper bound: the ratio must lie from 0 to 0.5 inclusive.
        AddNumber("梁の端部筋 (内法スパン比):", s.BeamEndRatio, v => s.BeamEndRatio = v, v => v >= 0 && v <= 0.5,
            "0 から 0.5 までの数値を入力してください。");
        AddChoice("構造:", [("ラーメン構造", StructureType.Frame), ("壁式構造", StructureType.WallType)],
            s.Structure, v => s.Structure = v);
        // Steel choices come straight from project.OrderedRebarSteels, with no empty default entry
        // as in the template grid.
        AddChoice("既定の鋼種:", project.OrderedRebarSteels.Select(x => (x.Name, x.Id)), s.DefaultSteelId,
            v => s.DefaultSteelId = v);
        AddNumber("発注の割増率:", s.SurchargeRate, v => s.SurchargeRate = v, v => v > 0, "0 より大きい数値（例 1.04）を入力してください。");

        NextColumn();
        AddSection("かぶり厚さ (mm)");
        AddNumber("柱:", s.ColumnCoverMm, v => s.ColumnCoverMm = v, v => v >= 0, zeroOrMore);
        AddNumber("梁:", s.BeamCoverMm, v => s.BeamCoverMm = v, v => v >= 0, zeroOrMore);
        AddNumber("地中梁:", s.FoundationBeamCoverMm, v => s.FoundationBeamCoverMm = v, v => v >= 0, zeroOrMore);
        AddNumber("壁:", s.WallCoverMm, v => s.WallCoverMm = v, v => v >= 0, zeroOrMore);
        AddNumber("スラブ:", s.SlabCoverMm, v => s.SlabCoverMm = v, v => v >= 0, zeroOrMore);
        AddNumber("基礎:", s.FootingCoverMm, v => s.FootingCoverMm = v, v => v >= 0, zeroOrMore);
        AddNumber("その他:", s.OtherCoverMm, v => s.OtherCoverMm = v, v => v >= 0, zeroOrMore);

        NextColumn();
        AddSection("壁の交差部・端部の補強筋");
        AddCheck("数量に含める", s.CountWallExtraBars, v => s.CountWallExtraBars = v);
        // WallExtra is replaced on each edit, because `with` copies it with one member changed.
        // Setting the T count therefore keeps the size and the other counts already set.
        AddChoice("径:", sizes, s.WallExtra.Size, v => s.WallExtra = s.WallExtra with { Size = v });
        AddInteger("L 型 (本):", s.WallExtra.CornerBars, v => s.WallExtra = s.WallExtra with { CornerBars = v }, v => v >= 0, count);
        AddInteger("T 型 (本):", s.WallExtra.TeeBars, v => s.WallExtra = s.WallExtra with { TeeBars = v }, v => v >= 0, count);
        AddInteger("＋型 (本):", s.WallExtra.CrossBars, v => s.WallExtra = s.WallExtra with { CrossBars = v }, v => v >= 0, count);
        AddInteger("端部 縦 (本):", s.WallExtra.EndVerticalBars, v => s.WallExtra = s.WallExtra with { EndVerticalBars = v }, v => v >= 0, count);
        AddInteger("端部 横 (本):", s.WallExtra.EndHorizontalBars, v => s.WallExtra = s.WallExtra with { EndHorizontalBars = v }, v => v >= 0, count);
        AddSection("開口補強筋");
        AddCheck("数量に含める", s.CountOpeningBars, v => s.CountOpeningBars = v);
        // Opening follows the same pattern as WallExtra: every setter builds a changed copy and
        // assigns it back.
        AddChoice("径:", sizes, s.Opening.Size, v => s.Opening = s.Opening with { Size = v });
        AddInteger("縦・横 片側 (本):", s.Opening.BarsPerEdge, v => s.Opening = s.Opening with { BarsPerEdge = v }, v => v >= 0, count);
        AddInteger("斜め 隅ごと (本):", s.Opening.DiagonalBars, v => s.Opening = s.Opening with { DiagonalBars = v }, v => v >= 0, count);
        // The diagonal length may be 0, like the bar counts.
        AddNumber("斜め筋の長さ (mm):", s.Opening.DiagonalLengthMm, v => s.Opening = s.Opening with { DiagonalLengthMm = v },
            v => v >= 0, zeroOrMore);
    }
}
