/*
 * Holds one member drawn on a PDF page: where it is, which kind, floor, grade, formwork type and
 * pour zone it belongs to, its points and shape settings, entered and adjustment quantities, level
 * and height, count, rebar entries and flags. ParticipatesInDeduction and ExclusionReason are both
 * worked out from Shape, Count and Deduct. Clone makes an independent copy under a new Id.
 * CopyPropertiesFrom overwrites settings but keeps the target's Id, drawing, page, points, shape,
 * void flag, parent link and Order. OpeningTemplate is a separate size record for wall openings
 * with a default set.
 */
using ConcreteHelper.App.Pdf;
using ConcreteHelper.Quantity;
using System.Drawing;

namespace ConcreteHelper.App.Model;

/// <summary>部材(柱・梁・壁・スラブなど)— PDF 上に描いて数量を拾う。</summary>
public sealed class Member
{
    /// <summary>
    /// Init-only and freshly generated for each instance, so any new Member, including one made by
    /// Clone, gets its own identity.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid DrawingId { get; set; }
    public int PageIndex { get; set; }
    public string Name { get; set; } = "";
    public List<FaceFormwork> FaceFormworkTypes { get; init; } = [];

    // kind
    public Guid KindId { get; set; }
    public Guid FloorId { get; set; }
    public Guid ConcreteGradeId { get; set; }
    public Guid FormworkTypeId { get; set; }
    public Guid PourZoneId { get; set; }
    public bool IsVoid { get; set; }
    public Guid? ParentMemberId { get; set; }

    // geometry
    public double OffsetMm { get; set; }
    public double OpeningWidthMm { get; set; }
    /// <summary>
    /// Page coordinates, converted to mm by MemberGeometry. Rectangle and Polygon use them as
    /// vertices, Band as the centerline, and Circle as the centre followed by a point on the rim.
    /// </summary>
    public List<PointF> Points { get; init; } = [];

    // shape
    public ShapeKind Shape { get; set; }
    /// <summary>
    /// Used in geometry only for Band shapes, where Align shifts the band by half this width.
    /// </summary>
    public double WidthMm { get; set; }                       // 帯幅

    public BandAlign Align { get; set; }

    // 面積・数量
    public double DirectAreaM2 { get; set; }                  // 直接入力
    public double DirectFormworkM2 { get; set; }         // 直接入力(型枠方式用・描かない場合)
    public double FormworkAdjustmentM2 { get; set; }     // その他。面積補正
    public string FormworkAdjustmentMemo { get; set; } = "";
    public string FormworkAdjustmentFormula { get; set; } = "";
    public double ConcreteAdjustmentM3 { get; set; }     // その他。コンクリート体積補正
    public string ConcreteAdjustmentMemo { get; set; } = "";
    public string ConcreteAdjustmentFormula { get; set; } = "";

    // 高さと上端・下端
    public LevelBasis Basis { get; set; }
    /// <summary>
    /// MemberGeometry.AbsoluteLevels adds this to the floor level; Basis decides whether the result
    /// is the bottom or the top.
    /// </summary>
    public double LevelMm { get; set; }   // 所属 Floor.LevelMm からのオフセット
    /// <summary>
    /// Converted to metres and multiplied by the area to give volume.
    /// </summary>
    public double HeightMm { get; set; }

    /// <summary>
    /// Multiplies the volume. Any value other than exactly 1 takes the member out of deduction.
    /// </summary>
    public int Count { get; set; } = 1;

    // 鉄筋
    public Guid RebarTemplateId { get; set; }
    public List<RebarSpot> RebarSpots { get; init; } = [];
    public double DirectRebarKg { get; set; }
    public double RebarAdjustmentKg { get; set; }            // その他。鉄筋重量補正
    public string RebarAdjustmentMemo { get; set; } = "";
    public string RebarAdjustmentFormula { get; set; } = "";

    // フラグ
    public bool Deduct { get; set; } = true;
    /// <summary>この部材の型枠を数量に数えるかどうか。</summary>
    public bool CountFormwork { get; set; } = true;
    public int Order { get; set; }
    public bool Visible { get; set; } = true;
    public string Memo { get; set; } = "";

    /// <summary>
    /// True only when all three hold: Deduct is set, Count is exactly 1, and the shape is drawn
    /// rather than entered directly.
    /// </summary>
    public bool ParticipatesInDeduction =>
        Deduct && Count == 1 && Shape != ShapeKind.DirectArea;

    /// <summary>
    /// Tests the same conditions as ParticipatesInDeduction in a fixed order and reports the first
    /// one that fails. For example, a DirectArea member with Count 3 reports direct input, not the
    /// count. It is null exactly when ParticipatesInDeduction is true.
    /// </summary>
    public string? ExclusionReason => Shape == ShapeKind.DirectArea ? "直接入力"
        : Count > 1 ? "本数 2 以上"
        : Count < 1 ? "本数 0 以下"
        : !Deduct ? "控除しない"
        : null;

    public Member Clone()
    {
        // Id is not set here, so the copy gets a new Guid from its initializer. The three lists
        // are filled after construction so the copy owns its own lists.
        var c = new Member
        {
            DrawingId = DrawingId,
            PageIndex = PageIndex,
            Name = Name,
            KindId = KindId,
            FloorId = FloorId,
            ConcreteGradeId = ConcreteGradeId,
            FormworkTypeId = FormworkTypeId,
            PourZoneId = PourZoneId,
            IsVoid = IsVoid,
            ParentMemberId = ParentMemberId,
            OffsetMm = OffsetMm,
            OpeningWidthMm = OpeningWidthMm,
            Shape = Shape,
            WidthMm = WidthMm,
            Align = Align,
            DirectAreaM2 = DirectAreaM2,
            DirectFormworkM2 = DirectFormworkM2,
            FormworkAdjustmentM2 = FormworkAdjustmentM2,
            FormworkAdjustmentMemo = FormworkAdjustmentMemo,
            FormworkAdjustmentFormula = FormworkAdjustmentFormula,
            ConcreteAdjustmentM3 = ConcreteAdjustmentM3,
            ConcreteAdjustmentMemo = ConcreteAdjustmentMemo,
            ConcreteAdjustmentFormula = ConcreteAdjustmentFormula,
            Basis = Basis,
            LevelMm = LevelMm,
            HeightMm = HeightMm,
            Count = Count,
            RebarTemplateId = RebarTemplateId,
            DirectRebarKg = DirectRebarKg,
            RebarAdjustmentKg = RebarAdjustmentKg,
            RebarAdjustmentMemo = RebarAdjustmentMemo,
            RebarAdjustmentFormula = RebarAdjustmentFormula,
            Deduct = Deduct,
            CountFormwork = CountFormwork,
            Visible = Visible,
            Memo = Memo,
            Order = Order,
        };
        c.Points.AddRange(Points);
        c.FaceFormworkTypes.AddRange(FaceFormworkTypes);
        // Each spot is cloned, so editing a spot on the copy leaves the source member unchanged.
        c.RebarSpots.AddRange(RebarSpots.Select(s => s.Clone()));
        return c;
    }

    /// <summary>似ている部材の設定を読み込むとき、図形・識別子以外を差し替える。</summary>
    public void CopyPropertiesFrom(Member other)
    {
        Name = other.Name;
        KindId = other.KindId;
        FloorId = other.FloorId;
        ConcreteGradeId = other.ConcreteGradeId;
        FormworkTypeId = other.FormworkTypeId;
        PourZoneId = other.PourZoneId;
        // Clear comes first so the other member's entries replace the list instead of being
        // appended to it.
        FaceFormworkTypes.Clear(); FaceFormworkTypes.AddRange(other.FaceFormworkTypes);
        OffsetMm = other.OffsetMm; OpeningWidthMm = other.OpeningWidthMm;
        WidthMm = other.WidthMm; Align = other.Align;
        DirectAreaM2 = other.DirectAreaM2; DirectFormworkM2 = other.DirectFormworkM2;
        FormworkAdjustmentM2 = other.FormworkAdjustmentM2;
        FormworkAdjustmentMemo = other.FormworkAdjustmentMemo;
        FormworkAdjustmentFormula = other.FormworkAdjustmentFormula;
        ConcreteAdjustmentM3 = other.ConcreteAdjustmentM3;
        ConcreteAdjustmentMemo = other.ConcreteAdjustmentMemo;
        ConcreteAdjustmentFormula = other.ConcreteAdjustmentFormula;
        Basis = other.Basis; LevelMm = other.LevelMm; HeightMm = other.HeightMm;
        Count = other.Count; RebarTemplateId = other.RebarTemplateId;
        DirectRebarKg = other.DirectRebarKg; RebarAdjustmentKg = other.RebarAdjustmentKg;
        RebarAdjustmentMemo = other.RebarAdjustmentMemo;
        RebarAdjustmentFormula = other.RebarAdjustmentFormula;
        // Spots are cloned for the same reason as in Clone: the two members must not share spot
        // objects.
        RebarSpots.Clear(); RebarSpots.AddRange(other.RebarSpots.Select(s => s.Clone()));
        Deduct = other.Deduct; CountFormwork = other.CountFormwork;
        Visible = other.Visible; Memo = other.Memo;
    }
}

/// <summary>
/// 開口(窓・戸)の規格。幅・高さ・腰高を持つ。
/// </summary>
public sealed class OpeningTemplate
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Each side is converted from mm to m before multiplying. For example, 1800 × 2000 gives 1.8 ×
    /// 2.0 = 3.6 m².
    /// </summary>
    public double FaceAreaM2 => WidthMm / 1000.0 * (HeightMm / 1000.0);
    public string Name { get; set; } = "";
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double SillMm { get; set; }
    public int Order { get; set; }

    /// <summary>
    /// With a width of 0 only the name is shown. Otherwise the sizes are shown without decimals,
    /// such as "腰窓  1650×1100".
    /// </summary>
    public override string ToString() => WidthMm > 0
        ? $"{Name}  {WidthMm:0}×{HeightMm:0}"
        : Name;

    /// <summary>
    /// Builds a new list, with new Ids, on every call. Order runs 0 to 4 in list order.
    /// </summary>
    public static List<OpeningTemplate> Defaults() =>
    [
        new() { Name = "掃出し窓", WidthMm = 1800, HeightMm = 2000, SillMm = 0, Order = 0 },
        new() { Name = "腰窓",     WidthMm = 1650, HeightMm = 1100, SillMm = 900, Order = 1 },
        new() { Name = "小窓",     WidthMm = 600,  HeightMm = 600,  SillMm = 1500, Order = 2 },
        new() { Name = "片開き戸", WidthMm = 800,  HeightMm = 2000, SillMm = 0, Order = 3 },
        new() { Name = "引違い戸", WidthMm = 1600, HeightMm = 2000, SillMm = 0, Order = 4 },
    ];
}
