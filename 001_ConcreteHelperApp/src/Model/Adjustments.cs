/*
 * Plain data types for the quantity takeoff: signed manual adjustments to concrete volume and
 * formwork area, plus the grade, formwork-type and floor lists they refer to. Adjustments hold
 * Guids such as ConcreteGradeId, FormworkTypeId, FloorId and KindId rather than object references,
 * so lookups go through each list's Id. Every type here gets a fresh Guid when it is constructed,
 * and the Id can only be set at initialization. Each master list has a Defaults factory that
 * builds new objects on every call, so two calls never share Ids. The grade's computed display
 * name is kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace ConcreteHelper.App.Model;

/// <summary>
/// コンクリート数量の増減。立米を直接入力し、符号でマイナス増減を行う。
/// </summary>
public sealed class ConcreteAdjustment
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public double VolumeM3 { get; set; }
    public string Formula { get; set; } = "";
    public string Memo { get; set; } = "";
    public Guid ConcreteGradeId { get; set; }
    public Guid FloorId { get; set; }
    public Guid KindId { get; set; }
    public int Order { get; set; }

    /// <summary>
    /// The three format sections give positives a plus sign, negatives a minus and zero a bare 0:
    /// 1.25 gives "+1.25" and -0.5 gives "-0.5". A nonzero value such as 0.0001, which rounds to
    /// zero at three decimals, also prints "0".
    /// </summary>
    public override string ToString() => $"{Name}  {VolumeM3:+0.###;-0.###;0} m³";
}

/// <summary>
/// 型枠数量の増減。面積（m²）を直接入力し、符号でマイナス増減を行う。
/// </summary>
public sealed class FormworkAdjustment
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public double AreaM2 { get; set; }
    public string Formula { get; set; } = "";
    public string Memo { get; set; } = "";
    public Guid FormworkTypeId { get; set; }
    public Guid FloorId { get; set; }
    public Guid KindId { get; set; }
    public int Order { get; set; }

    /// <summary>
    /// Uses the same signed three-decimal format as the concrete adjustment, with m² in place of
    /// m³.
    /// </summary>
    public override string ToString() => $"{Name}  {AreaM2:+0.###;-0.###;0} m²";
}

/// <summary>DB 画面で管理するコンクリートのグレード。Fc / スランプ / 骨材寸法はここで定義する。</summary>
public sealed class ConcreteGrade
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public double StrengthN { get; set; } = 24.0;
    public double SlumpCm { get; set; } = 18.0;
    public double AggregateMm { get; set; } = 20.0;
    public double UnitPrice { get; set; }
    /// <summary>グレード固有のロス率。null は未設定。</summary>
    public double? LossRate { get; set; }
    public string Memo { get; set; } = "";
    public int Order { get; set; }

    /// <summary>
    /// Not written to JSON; it is rebuilt from the three numbers on each read, so 24, 18 and 20
    /// give "Fc24-18-20". The "0" format rounds to whole numbers, so 24 and 24.4 produce the same
    /// name.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => $"Fc{StrengthN:0}-{SlumpCm:0}-{AggregateMm:0}";

    /// <summary>
    /// A non-empty memo is appended in full-width parentheses, e.g. "Fc21-18-20（基礎・地中梁）"; an empty
    /// memo leaves just the display name.
    /// </summary>
    public override string ToString() => Memo.Length > 0 ? $"{DisplayName}（{Memo}）" : DisplayName;

    /// <summary>
    /// Builds five new grades with Order 0 to 4, and each call creates new Guids.
    /// </summary>
    public static List<ConcreteGrade> Defaults() =>
    [
        new() { StrengthN = 24.0, SlumpCm = 18.0, AggregateMm = 20.0, Memo = "躯体（標準）", Order = 0 },
        new() { StrengthN = 21.0, SlumpCm = 18.0, AggregateMm = 20.0, Memo = "基礎・地中梁", Order = 1 },
        new() { StrengthN = 27.0, SlumpCm = 18.0, AggregateMm = 20.0, Memo = "下階の柱・壁", Order = 2 },
        new() { StrengthN = 30.0, SlumpCm = 18.0, AggregateMm = 20.0, Memo = "高強度", Order = 3 },
        new() { StrengthN = 18.0, SlumpCm = 15.0, AggregateMm = 25.0, Memo = "捨てコン", Order = 4 }
    ];
}

/// <summary>DB 画面で管理する型枠の種類。表面仕上げや役割で選ぶ。倍率は面積計算に掛かる係数であり、標準は 1.0。</summary>
public sealed class FormworkType
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public double Multiplier { get; set; } = 1.0;
    public double UnitPrice { get; set; }
    public double FurringMm { get; set; }
    /// <summary>
    /// Counted defaults to true; among the defaults only the last entry sets it to false.
    /// </summary>
    public bool Counted { get; set; } = true;
    public string Memo { get; set; } = "";
    public int Order { get; set; }

    public override string ToString() => Name;

    /// <summary>
    /// Builds five new types per call, all with Multiplier 1.0 and Order 0 to 4.
    /// </summary>
    public static List<FormworkType> Defaults() =>
    [
        new() { Name = "普通型枠", Multiplier = 1.0, Counted = true, Memo = "標準（仕上げあり）", Order = 0 },
        new() { Name = "打放し型枠", Multiplier = 1.0, Counted = true, Memo = "打放し仕上げ（B 種・C 種）", Order = 1 },
        new() { Name = "ラス型枠", Multiplier = 1.0, Counted = true, Memo = "埋め戻し部・解体しない箇所", Order = 2 },
        new() { Name = "化粧型枠", Multiplier = 1.0, Counted = true, Memo = "化粧打放し", Order = 3 },
        new() { Name = "型枠不要", Multiplier = 1.0, Counted = false, Memo = "計上しない", Order = 4 }
    ];
}

/// <summary>階。レベルと既定の高さを持つ。</summary>
public sealed class Floor
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public double LevelMm { get; set; }
    public double DefaultHeightMm { get; set; } = 3000.0;
    public int Order { get; set; }

    public override string ToString() => Name;

    /// <summary>
    /// Levels and default heights chain together: the foundation at -1500 with height 1500 reaches
    /// 0, the 1F level, and 1F at 0 plus 3000 reaches the 2F level of 3000.
    /// </summary>
    public static List<Floor> Defaults() =>
    [
        new() { Name = "基礎", LevelMm = -1500, DefaultHeightMm = 1500, Order = 0 },
        new() { Name = "1F", LevelMm = 0, DefaultHeightMm = 3000, Order = 1 },
        new() { Name = "2F", LevelMm = 3000, DefaultHeightMm = 3000, Order = 2 }
    ];
}
