using ConcreteHelper.App.Model;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Project;

/// <summary>A member's concrete volumes.
/// Total = Net + Furring + Adjustment; Gross − Deducted = Net.</summary>
public readonly record struct MemberQuantity(
    double GrossM3,
    double DeductedM3,
    double NetM3,
    double AdjustmentM3,
    double FurringM3 = 0)
{
    /// <summary>
    /// Gross and Deducted are left out here; Net already stands for their difference.
    /// </summary>
    public double TotalM3 => NetM3 + FurringM3 + AdjustmentM3;
}

/// <summary>A member's auto formwork area: side and bottom areas,
/// manual top-ups and adjustment, plus whether the automatic calculation applies.</summary>
public readonly record struct MemberFormwork(
    double SideM2,
    double BottomM2,
    double ManualM2,
    double AdjustmentM2,
    bool Automatic)
{
    /// <summary>
    /// Manual top-ups and adjustments are excluded, so this is just what the automatic model
    /// produced.
    /// </summary>
    public double AutomaticM2 => SideM2 + BottomM2;

    /// <summary>Total contribution of this member to the formwork pools.</summary>
    public double TotalM2 => SideM2 + BottomM2 + ManualM2 + AdjustmentM2;
}

/// <summary>One outer faced edge: the clipped outer side, its adjacent face index
/// (from the auto-formwork model), and the resolved formwork type.</summary>
public sealed record FormworkFace(Segment Segment, int FaceIndex, FormworkType? Type)
{
    /// <summary>Uncounted by type (型枠不要) or deleted-but-referenced: traced,
    /// excluded from automatic + receipt.</summary>
    public bool Counted => Type?.Counted ?? true;
    /// <summary>
    /// Area is taken from the clipped segment, so any part cut away by the ignore shape adds
    /// nothing.
    /// </summary>
    public double AreaM2 => Segment.AreaM2;
}

/// <summary>A member's resolved faces: outer sides clipped by the auto-formwork
/// ignore shape, with their types, plus an explicit bottom type.
/// A null bottom type follows the default.</summary>
public sealed record MemberFaces(
    IReadOnlyList<FormworkFace> Sides,
    FormworkType? BottomType,
    double BottomM2,
    IReadOnlyList<IReadOnlyList<Pt>> BottomRings)
{
    /// <summary>
    /// Shared instance holding no sides, no bottom rings and zero bottom area, with the bottom type
    /// left to follow the default.
    /// </summary>
    public static readonly MemberFaces Empty = new(
        Array.Empty<FormworkFace>(), null, 0, Array.Empty<IReadOnlyList<Pt>>());

    /// <summary>
    /// A null bottom type follows the default and counts, the same way an untyped side face counts.
    /// </summary>
    public bool BottomCounted => BottomType?.Counted ?? true;
}

/// <summary>Formwork area attributed to a type (side + bottom) and its manual
/// top-ups — one row of the receipt's per-type table.</summary>
public readonly record struct FormworkShare(
    FormworkType? Type, double SideM2, double BottomM2, double ManualM2, double AdjustmentM2)
{
    /// <summary>
    /// Unlike MemberFormwork.AutomaticM2, this row total also takes in manual top-ups and
    /// adjustments, matching the receipt column.
    /// </summary>
    public double TotalM2 => SideM2 + BottomM2 + ManualM2 + AdjustmentM2;
}
