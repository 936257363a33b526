/*
 * Builds text formulas and table rows for either concrete volume or formwork area, from the same
 * per-member quantities the quantity summary uses. Summary, Members and Table are the entry
 * points. Members and Table turn each member, and the project's adjustment rows, into lists of
 * Part terms through Parts, ConcreteParts, FormworkParts and AdjustmentParts; Summary instead
 * reads the floor-by-kind rows from QuantitySummary. All output is formatted through
 * EstimateFormula. Totals are built from rounded term values, so a printed total matches what the
 * printed terms add up to. Any value whose magnitude is below Epsilon is treated as zero and
 * dropped.
 */
namespace ConcreteHelper.App.Project;

using System.Text;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.Quantity;

/// <summary>式表示。数量集計と同じ部材数量から 1 本の式を組み立てる。</summary>
public static class FormulaExport
{
    /// <summary>これより小さい値は 0 とみなす。</summary>
    private const double Epsilon = 0.0005;
    /// <summary>
    /// Table uses this name for any floor id that has no matching floor. Such ids also share the
    /// rank int.MaxValue, so they fall into a single group at the end.
    /// </summary>
    private const string UnknownFloor = "（不明）";

    /// <summary>対象ごとの見出し。</summary>
    public static string Title(FormulaTarget target) =>
        target == FormulaTarget.Concrete ? "コンクリート体積" : "型枠面積";

    /// <summary>
    /// Picks the unit that Summary and Members append to each label and that Wrap appends to the
    /// total line.
    /// </summary>
    private static string Unit(FormulaTarget target) => target == FormulaTarget.Concrete ? "m3" : "m2";

    /// <summary>部材 1 本を構成する加算項。</summary>
    private static List<Part> Parts(Member member, ConcreteProject project,
        QuantityCalculator calculator, FormulaTarget target) =>
        target == FormulaTarget.Concrete
            ? ConcreteParts(member, project, calculator)
            : FormworkParts(member, calculator);

    /// <summary>コンクリート体積の加算項。</summary>
    private static List<Part> ConcreteParts(Member member, ConcreteProject project,
        QuantityCalculator calculator)
    {
        // The member's calculated quantities supply the deduction, furring and adjustment amounts.
        // GrossVolume supplies the gross term. When GrossVolume returns null (no positive height
        // or no usable geometry), the member yields no terms, even if it has a deduction or an
        // adjustment.
        var m = calculator.Of(member);
        if (GrossVolume(member, project) is not { } gross)
            return [];

        // A member is dropped only when the gross volume and all three corrections are near zero.
        // A zero gross with a 0.2 deduction still yields the terms [0, -0.2].
        bool deducted = Math.Abs(m.DeductedM3) >= Epsilon;
        bool adjusted = Math.Abs(m.AdjustmentM3) >= Epsilon;
        bool furred = Math.Abs(m.FurringM3) >= Epsilon;
        if (Math.Abs(gross.VolumeM3) < Epsilon && !deducted && !adjusted && !furred)
            return [];

        // The gross term comes first and is labelled "総体積" only when a deduction follows, so a net
        // result is not mistaken for the gross. The remaining terms are added in a fixed order:
        // deduction, furring, adjustment.
        var parts = new List<Part>
        {
            new(gross.VolumeM3, gross.Expression, deducted ? "総体積" : "体積"),
        };
        if (deducted)
            parts.Add(new Part(-m.DeductedM3, null, "控除"));
        if (furred)
            parts.Add(new Part(m.FurringM3, null, "ふかし"));
        if (adjusted)
            parts.Add(new Part(m.AdjustmentM3,
                EstimateFormula.Expression(member.ConcreteAdjustmentFormula), "増減"));
        return parts;
    }

    /// <summary>型枠面積の加算項。</summary>
    private static List<Part> FormworkParts(Member member, QuantityCalculator calculator)
    {
        // Only the adjustment term carries an expression; the others print as plain values. The
        // list can be empty, and Table skips the member in that case.
        var f = calculator.FormworkOf(member);
        var parts = new List<Part>();
        if (Math.Abs(f.SideM2) >= Epsilon)
            parts.Add(new Part(f.SideM2, null, "型枠 側面"));
        if (Math.Abs(f.BottomM2) >= Epsilon)
            parts.Add(new Part(f.BottomM2, null, "型枠 下面"));
        if (Math.Abs(f.ManualM2) >= Epsilon)
            parts.Add(new Part(f.ManualM2, null, "型枠 手入力"));
        if (Math.Abs(f.AdjustmentM2) >= Epsilon)
            parts.Add(new Part(f.AdjustmentM2,
                EstimateFormula.Expression(member.FormworkAdjustmentFormula), "型枠 増減"));
        return parts;
    }

    /// <summary>増減行の加算項。値が 0 のものは返さない。</summary>
    private static IEnumerable<(Guid FloorId, Guid KindId, string Name, string TypeName, Part Adjust)>
        AdjustmentParts(ConcreteProject project, FormulaTarget target)
    {
        // Concrete rows come from OrderedConcreteAdjustments and show their grade. Formwork rows
        // come from CountedAdjustments and show their formwork type. A missing grade or type
        // becomes an empty string.
        if (target == FormulaTarget.Concrete)
        {
            foreach (var adjustment in project.OrderedConcreteAdjustments)
            {
                if (Math.Abs(adjustment.VolumeM3) < Epsilon)
                    continue;
                yield return (adjustment.FloorId, adjustment.KindId, adjustment.Name,
                    project.GradeOfAdjustment(adjustment)?.DisplayName ?? "",
                    new Part(adjustment.VolumeM3,
                        EstimateFormula.Expression(adjustment.Formula), "増減"));
            }
        }
        else
        {
            foreach (var adjustment in project.CountedAdjustments)
            {
                if (Math.Abs(adjustment.AreaM2) < Epsilon)
                    continue;
                yield return (adjustment.FloorId, adjustment.KindId, adjustment.Name,
                    project.TypeOfAdjustment(adjustment)?.Name ?? "",
                    new Part(adjustment.AreaM2,
                        EstimateFormula.Expression(adjustment.Formula), "型枠 増減"));
            }
        }
    }

    /// <summary>加算項の値の和。式の結果と同じ基準で合わせる。</summary>
    private static double Sum(IEnumerable<Part> parts) =>
        parts.Sum(part => EstimateFormula.Rounded(part.Value));

    /// <summary>式だけを連結した本体。</summary>
    private static string Combine(IReadOnlyList<Part> parts)
    {
        // Sign supplies the operator and Body the term text for each part.
        var sb = new StringBuilder();
        foreach (var part in parts)
        {
            char sign = EstimateFormula.Sign(part.Value, part.Expression);
            // The first term gets no leading '+', but a leading '-' is still written so that a
            // negative first term keeps its sign.
            if (sb.Length > 0 || sign == '-')
                sb.Append(sign);
            sb.Append(EstimateFormula.Body(part.Value, part.Expression));
        }
        return sb.ToString();
    }

    /// <summary>階別×部位別の式。</summary>
    public static string Summary(ConcreteProject project, QuantityCalculator calculator,
        FormulaTarget target)
    {
        var lines = new List<string>();
        double total = 0;
        // Each row is one floor-and-kind pair from QuantitySummary. Only the column that matches
        // the target is read.
        foreach (var row in QuantitySummary.ByFloorAndKind(project, calculator))
        {
            double value = target == FormulaTarget.Concrete ? row.TotalM3 : row.FormworkM2;
            if (Math.Abs(value) < Epsilon)
                continue;
            string kind = target == FormulaTarget.Concrete ? "体積" : "型枠";
            // The label reads floor, kind, a target word and the unit, for example "1F 柱 体積 m3".
            lines.Add(EstimateFormula.Term(value, null, $"{row.Floor} {row.Kind} {kind} {Unit(target)}"));
            // The running total adds the rounded value, the same way Sum does, so the heading
            // total agrees with the lines above it.
            total += EstimateFormula.Rounded(value);
        }
        return Wrap(lines, total, target, project.DisplayName + " 階別×部位別 " + Title(target));
    }

    /// <summary>部材ごとの式。部材数量に手入力・増減を足したもの。</summary>
    public static string Members(IEnumerable<Member> members, ConcreteProject project,
        QuantityCalculator calculator, FormulaTarget target, bool includeAdjustmentRows)
    {
        var lines = new List<string>();
        double total = 0;

        // This local function keeps each formula line and the running total in step, whether the
        // term comes from a member or from an adjustment row.
        void Add(Part part, string label)
        {
            lines.Add(EstimateFormula.Term(part.Value, part.Expression,
                $"{label} {part.Suffix} {Unit(target)}"));
            total += EstimateFormula.Rounded(part.Value);
        }

        // Void members are skipped here. Each remaining member is labelled with LabelOf and may
        // add several lines, one per term.
        foreach (var member in members.Where(m => !m.IsVoid))
        {
            string label = LabelOf(project, member);
            foreach (var part in Parts(member, project, calculator, target))
                Add(part, label);
        }

        // When requested, project-level adjustment rows are appended after all member lines and
        // labelled by RowLabel.
        if (includeAdjustmentRows)
        {
            foreach (var (floorId, kindId, name, _, adjust) in AdjustmentParts(project, target))
                Add(adjust, RowLabel(project, floorId, kindId, name));
        }

        return Wrap(lines, total, target, project.DisplayName + " 部材ごと " + Title(target));
    }

    /// <summary>合計行と見出し行を付ける。行が無い式は作らない。</summary>
    private static string Wrap(List<string> lines, double total, FormulaTarget target, string heading)
    {
        // With no lines the result is an empty string rather than a heading and a zero total.
        if (lines.Count == 0)
            return "";
        var output = new List<string>(lines.Count + 2)
        {
            EstimateFormula.Comment(heading),
        };
        output.AddRange(lines);
        // The total is written as a comment, so it is a label and not another term of the formula.
        output.Add(EstimateFormula.Comment("合計 " + EstimateFormula.Number(total) + " " + Unit(target)));
        return EstimateFormula.Join(output);
    }

    /// <summary>画面の表示用の式。階・部位の順に並べ、階ごとの計と合計を付ける。</summary>
    public static List<FormulaRow> Table(ConcreteProject project, QuantityCalculator calculator,
        FormulaTarget target)
    {
        // A rank is the item's position in the project's ordered list. Ids that are not in the
        // list rank int.MaxValue and sort last.
        var floorRank = new Dictionary<Guid, int>();
        foreach (var floor in project.OrderedFloors)
            floorRank[floor.Id] = floorRank.Count;
        var kindRank = new Dictionary<Guid, int>();
        foreach (var kind in project.OrderedKinds)
            kindRank[kind.Id] = kindRank.Count;
        int FloorRank(Guid id) => floorRank.TryGetValue(id, out int at) ? at : int.MaxValue;
        int KindRank(Guid id) => kindRank.TryGetValue(id, out int at) ? at : int.MaxValue;
        string FloorName(Guid id) => project.FindFloor(id)?.Name ?? UnknownFloor;

        // Seq records insertion order: members by page and then Order, followed by adjustment
        // rows. It is the final sort key, so ties on floor and kind keep that order.
        var staged = new List<(int Floor, int Kind, int Seq, FormulaRow Row)>();
        foreach (var member in project.ConcreteMembers
            .OrderBy(m => m.PageIndex).ThenBy(m => m.Order))
        {
            var parts = Parts(member, project, calculator, target);
            if (parts.Count == 0)
                continue;
            // Each member becomes one row that shows its combined formula together with the
            // rounded sum of its terms.
            staged.Add((FloorRank(member.FloorId), KindRank(member.KindId), staged.Count,
                new FormulaRow(
                    FloorName(member.FloorId),
                    project.FindKind(member.KindId)?.Name ?? "",
                    member.Name,
                    TypeOf(member, project, calculator, target),
                    Combine(parts),
                    Sum(parts), false)));
        }

        // An adjustment row with an empty name is shown as "増減". Each such row holds a single
        // term.
        foreach (var (floorId, kindId, name, typeName, adjust) in AdjustmentParts(project, target))
        {
            staged.Add((FloorRank(floorId), KindRank(kindId), staged.Count,
                new FormulaRow(
                    FloorName(floorId),
                    project.FindKind(kindId)?.Name ?? "",
                    name.Length > 0 ? name : "増減", typeName,
                    Combine([adjust]), Sum([adjust]), false)));
        }

        var rows = new List<FormulaRow>();
        double grand = 0;
        // Rows are grouped by both floor rank and floor name. Two distinct unknown floors share
        // both values and therefore merge into one group.
        var floors = staged
            .OrderBy(e => e.Floor).ThenBy(e => e.Kind).ThenBy(e => e.Seq)
            .GroupBy(e => (Rank: e.Floor, Floor: e.Row.Floor)).ToList();
        foreach (var floor in floors)
        {
            double floorTotal = 0;
            foreach (var entry in floor)
            {
                rows.Add(entry.Row);
                // Row values are already rounded sums, so floor totals and the grand total are
                // plain additions of what is displayed.
                floorTotal += entry.Row.Value;
            }
            grand += floorTotal;
            // Per-floor subtotal rows appear only when there are two or more groups. With one
            // floor and two rows the result is those two rows plus the "合計" row.
            if (floors.Count > 1)
                rows.Add(new FormulaRow(floor.Key.Floor + " 計", "", "", "", "", floorTotal, true));
        }
        // The grand total row is added only when at least one row exists, so an empty project
        // returns an empty list.
        if (rows.Count > 0)
            rows.Add(new FormulaRow("合計", "", "", "", "", grand, true));
        return rows;
    }

    /// <summary>数量表の仕様や等級列と同じ表示。</summary>
    private static string TypeOf(Member member, ConcreteProject project,
        QuantityCalculator calculator, FormulaTarget target)
    {
        if (target == FormulaTarget.Concrete)
            return project.GradeOf(member)?.DisplayName ?? "";
        // None of the shares gives an empty string, and one share gives its type name. Several
        // shares give "name area" pairs joined by " / ", with the area shown to three decimals.
        var shares = calculator.FormworkSharesOf(member);
        return shares.Count switch
        {
            0 => "",
            1 => shares[0].Type?.Name ?? "",
            _ => string.Join(" / ", shares.Select(x => $"{x.Type?.Name} {x.TotalM2:0.000}")),
        };
    }

    /// <summary>部材の見出し。階・名称・部位を空白で並べる。</summary>
    private static string LabelOf(ConcreteProject project, Member member) =>
        string.Join(" ", new[]
        {
            project.FindFloor(member.FloorId)?.Name ?? "",
            member.Name,
            project.FindKind(member.KindId)?.Name ?? "",
        }.Where(p => p.Length > 0));

    /// <summary>値だけの増減行の見出し。</summary>
    private static string RowLabel(ConcreteProject project, Guid floorId, Guid kindId, string name)
    {
        string label = string.Join(" ", new[]
        {
            project.FindFloor(floorId)?.Name ?? "",
            project.FindKind(kindId)?.Name ?? "",
            name,
        }.Where(p => p.Length > 0));
        return label.Length > 0 ? label : "増減";
    }

    /// <summary>控除・増減・ふかしを引く前の体積の式。</summary>
    private static (double VolumeM3, string Expression)? GrossVolume(Member member, ConcreteProject project)
    {
        // If the member's drawing is not found, the calibration stays null and the geometry
        // helpers receive null.
        var document = project.Drawings.FirstOrDefault(d => d.Id == member.DrawingId);
        PageCalibration? calibration = document is null
            ? null
            : project.TryGetCalibration(document, member.PageIndex);

        static double R(double meters) => EstimateFormula.Rounded(meters);
        static string N(double meters) => EstimateFormula.Number(meters);

        // Height is converted from millimetres to metres. A non-positive height returns null,
        // which makes ConcreteParts drop the member.
        double height = member.HeightMm / 1000.0;
        if (height <= 0)
            return null;
        // The "*n" suffix is written only for counts above 1, but the value is always multiplied
        // by Count. A count of 1 leaves the value unchanged; a count of 0 makes it zero.
        string countSuffix = member.Count > 1 ? "*" + member.Count : "";
        double countFactor = member.Count;
        switch (member.Shape)
        {
            case ShapeKind.Rectangle:
            {
                var corners = MemberGeometry.OutlineMm(member, calibration);
                // The rectangle path needs exactly four outline corners: length runs from the
                // first corner to the second, and width from the second to the third. Otherwise
                // control breaks out of the switch to the area fallback.
                if (corners is [var a, var b, var c, _])
                {
                    double length = Distance(a, b) / 1000.0;
                    double width = Distance(b, c) / 1000.0;
                    if (length > 0 && width > 0)
                    {
                        // Each factor is rounded before multiplying so the value equals evaluating
                        // the printed numbers. For example, 2 × 0.5 × 3 with a count of 2 gives 6.
                        double value = R(length) * R(width) * R(height) * countFactor;
                        return (value, $"{N(length)}*{N(width)}*{N(height)}{countSuffix}");
                    }
                }
                break;
            }
            case ShapeKind.Band:
            {
                double? length = MemberGeometry.CenterlineLengthM(member, calibration);
                // A band needs both a positive centreline length and a positive width; otherwise
                // control falls through to the area fallback.
                if (length is > 0 and var lengthValue && member.WidthMm > 0)
                {
                    double width = member.WidthMm / 1000.0;
                    double value = R(lengthValue) * R(width) * R(height) * countFactor;
                    return (value, $"{N(lengthValue)}*{N(width)}*{N(height)}{countSuffix}");
                }
                break;
            }
            case ShapeKind.Circle:
            {
                double? radius = MemberGeometry.RadiusMm(member, calibration);
                if (radius is > 0 and var radiusValue)
                {
                    double meters = radiusValue / 1000.0;
                    // Pi is EstimateFormula.Pi here and "pi" in the text, so this value agrees with
                    // evaluating the expression only as far as that constant agrees.
                    double value = EstimateFormula.Pi * R(meters) * R(meters) * R(height) * countFactor;
                    return (value, $"pi*{N(meters)}^2*{N(height)}{countSuffix}");
                }
                break;
            }
        }
        // This fallback covers shapes not handled above, as well as those shapes when their
        // specific geometry is unusable: the value is area times height, and a non-positive area
        // gives null.
        double area = MemberGeometry.AreaM2(member, calibration);
        if (area <= 0)
            return null;
        return (R(area) * R(height) * countFactor, N(area) + "*" + N(height) + countSuffix);
    }

    /// <summary>2 点間の距離。mm 単位。</summary>
    private static double Distance(Pt a, Pt b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>式の 1 項。</summary>
    /// <param name="Value">式の値。</param>
    /// <param name="Expression">式の右辺。項でなければ null。</param>
    /// <param name="Suffix">コメントに添える工種名。</param>
    private readonly record struct Part(double Value, string? Expression, string Suffix);
}
