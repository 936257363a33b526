/*
 * Builds the report tables of a concrete project: by floor and member kind, by concrete grade, by
 * formwork type and floor, and by pour zone. Each builder walks the project's ordered lists, picks
 * the matching members, asks the calculator for each member's volumes and formwork areas, and sums
 * them. It then folds in the project's separate adjustment entries. Members or adjustments whose
 * floor, kind or zone can't be found land in a catch-all bucket row, so they still reach the
 * totals. Each table has a matching Total overload that sums its rows; ratio and unit-price
 * columns, which can't be summed, are zeroed or replaced by a weighted figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConcreteHelper.App.Model;

namespace ConcreteHelper.App.Project;

/// <summary>階ごとの部材数量集計表。</summary>
public static class QuantitySummary
{
    /// <summary>
    /// Rows come out in floor order, then in kind order inside each floor; a floor and kind pair
    /// with no members gets no row.
    /// </summary>
    public static List<SummaryRow> ByFloorAndKind(ConcreteProject project, QuantityCalculator calculator)
    {
        var rows = new List<SummaryRow>();
        foreach (var floor in project.OrderedFloors)
        {
            foreach (var kind in project.OrderedKinds)
            {
                var members = project.ConcreteMembers
                    .Where(m => m.FloorId == floor.Id && m.KindId == kind.Id)
                    .ToList();
                if (members.Count > 0) rows.Add(Aggregate(floor.Name, kind.Name, members, calculator));
            }
        }

        // Collects members whose floor or kind id no longer resolves, so they are summed once into
        // a single unknown row instead of dropping out of the totals.
        var unclassified = project.ConcreteMembers
            .Where(m => project.FindFloor(m.FloorId) is null || project.FindKind(m.KindId) is null)
            .ToList();
        if (unclassified.Count > 0) rows.Add(Aggregate("（不明）", "（不明）", unclassified, calculator));

        // Runs after all member rows exist, because adjustments are matched only against rows
        // already in the list.
        AddAdjustments(project, rows);
        return rows;
    }

    /// <summary>型枠とコンクリートの加減算を、一致する階×分類の行へ足す。
    /// 該当行がない加減算は（増減）行にまとめる。</summary>
    private static void AddAdjustments(ConcreteProject project, List<SummaryRow> rows)
    {
        // These hold the amounts of adjustments that found no row; they are carried into one extra
        // row at the end.
        double formworkOnly = 0, concreteOnly = 0;
        // Formwork area adjustments go into AdjustmentM2 of the matched row, and concrete volume
        // adjustments go into its ConcreteAdjustmentM3; each change replaces the record with a
        // copy made through with.
        foreach (var adj in project.CountedAdjustments)
        {
            var idx = RowFor(project, rows, adj.FloorId, adj.KindId);
            if (idx >= 0)
                rows[idx] = rows[idx] with { AdjustmentM2 = rows[idx].AdjustmentM2 + adj.AreaM2 };
            else
                formworkOnly += adj.AreaM2;
        }
        foreach (var adj in project.OrderedConcreteAdjustments)
        {
            var idx = RowFor(project, rows, adj.FloorId, adj.KindId);
            if (idx >= 0)
                rows[idx] = rows[idx] with { ConcreteAdjustmentM3 = rows[idx].ConcreteAdjustmentM3 + adj.VolumeM3 };
            else
                concreteOnly += adj.VolumeM3;
        }
        // For example, a 2.5 m2 formwork adjustment on a floor and kind pair with no members finds
        // no row, so it shows up here with AdjustmentM2 2.5 and ConcreteAdjustmentM3 0.
        if (formworkOnly != 0 || concreteOnly != 0)
            rows.Add(new SummaryRow("（増減）", "", 0, 0, 0, 0, concreteOnly, 0, 0, 0, formworkOnly));
    }

    /// <summary>
    /// Matches by display names rather than ids, because rows keep only names; if two rows share
    /// the same name pair, the first one wins.
    /// </summary>
    private static int RowFor(ConcreteProject project, List<SummaryRow> rows, Guid floorId, Guid kindId)
    {
        var floor = project.FindFloor(floorId)?.Name ?? "";
        var kind = project.FindKind(kindId)?.Name ?? "";
        // An adjustment whose floor or kind can't be found returns -1, so it lands in the
        // adjustment row rather than the unknown row.
        if (floor.Length == 0 || kind.Length == 0) return -1;
        return rows.FindIndex(r => r.Floor == floor && r.Kind == kind);
    }

    /// <summary>
    /// Count, volumes and areas are plain sums over every given row, including the unknown row and
    /// the adjustment row.
    /// </summary>
    public static SummaryRow Total(IReadOnlyList<SummaryRow> rows) => new(
        "合計", "",
        rows.Sum(r => r.Count),
        rows.Sum(r => r.GrossM3), rows.Sum(r => r.DeductedM3), rows.Sum(r => r.NetM3),
        rows.Sum(r => r.ConcreteAdjustmentM3),
        rows.Sum(r => r.SideM2), rows.Sum(r => r.BottomM2),
        rows.Sum(r => r.ManualM2), rows.Sum(r => r.AdjustmentM2));

    /// <summary>コンクリート数量。</summary>
    public static List<GradeRow> ByGrade(ConcreteProject project, QuantityCalculator calculator)
    {
        var rows = new List<GradeRow>();
        foreach (var grade in project.OrderedGrades)
        {
            // Members whose grade is not among the ordered grades match no row and are left out of
            // this table.
            var members = project.ConcreteMembers.Where(m => project.GradeOf(m) == grade).ToList();
            // A grade is skipped only when it has neither members nor any concrete adjustment, so
            // a grade with only adjustments still gets a row with count 0.
            if (members.Count == 0 && project.OrderedConcreteAdjustments.All(a => project.GradeOfAdjustment(a) != grade))
                continue;
            double gross = 0, deducted = 0, net = 0, adjustment = 0;
            foreach (var member in members)
            {
                var quantity = calculator.Of(member);
                gross += quantity.GrossM3;
                deducted += quantity.DeductedM3;
                // Furring volume is counted as part of net concrete, as it is in the other tables.
                net += quantity.NetM3 + quantity.FurringM3;
                adjustment += quantity.AdjustmentM3;
            }
            adjustment += project.OrderedConcreteAdjustments
                .Where(a => project.GradeOfAdjustment(a) == grade)
                .Sum(a => a.VolumeM3);
            // The order volume comes from net plus adjustment, and the amount is that order volume
            // times the grade's unit price.
            var order = project.OrderVolumeM3(grade, net + adjustment);
            rows.Add(new GradeRow(grade.DisplayName, grade.Memo, members.Count, gross, deducted, net, adjustment,
                project.LossRateOf(grade), order, grade.UnitPrice, order * grade.UnitPrice));
        }
        return rows;
    }

    /// <summary>
    /// Loss rate and unit price are set to zero because they differ from grade to grade; the amount
    /// is summed instead.
    /// </summary>
    public static GradeRow Total(IReadOnlyList<GradeRow> rows) => new(
        "合計", "", rows.Sum(r => r.Count),
        rows.Sum(r => r.GrossM3), rows.Sum(r => r.DeductedM3), rows.Sum(r => r.NetM3),
        rows.Sum(r => r.AdjustmentM3), 0, rows.Sum(r => r.OrderM3),
        0, rows.Sum(r => r.AmountYen));

    /// <summary>型枠数量。種類×階でまとめ、割合は面積加重平均とする。</summary>
    public static List<FormworkRow> ByFormworkType(ConcreteProject project, QuantityCalculator calculator)
    {
        var rows = new List<FormworkRow>();
        // Guid.Empty is appended as a last bucket that gathers members and adjustments whose floor
        // can't be resolved.
        var floors = project.OrderedFloors.Select(f => (Id: f.Id, Name: f.Name))
            .Append((Id: Guid.Empty, Name: "（階指定なし）")).ToList();
        foreach (var type in project.OrderedFormworkTypes)
        {
            // Formwork types that are not counted produce no rows at all.
            if (!type.Counted) continue;
            foreach (var floor in floors)
            {
                var members = project.ConcreteMembers
                    .Where(m => MatchesFloor(project, m.FloorId, floor.Id))
                    .ToList();
                double sideSum = 0, bottomSum = 0, manualSum = 0, adjustSum = 0;
                int count = 0;
                foreach (var member in members)
                {
                    var myShare = calculator.FormworkSharesOf(member).FirstOrDefault(x => x.Type == type);
                    // The count includes only members with a nonzero share of this type, so a
                    // member split across types is counted once in each type it touches.
                    if (myShare.TotalM2 == 0) continue;
                    count++;
                    sideSum += myShare.SideM2;
                    bottomSum += myShare.BottomM2;
                    manualSum += myShare.ManualM2;
                    adjustSum += myShare.AdjustmentM2;
                }
                // The no-floor bucket takes adjustments whose floor cannot be found, as it does
                // members, so one pointing at a deleted floor still reaches the totals.
                adjustSum += project.CountedAdjustments
                    .Where(a => project.TypeOfAdjustment(a) == type && MatchesFloor(project, a.FloorId, floor.Id))
                    .Sum(a => a.AreaM2);
                var total = sideSum + bottomSum + manualSum + adjustSum;
                // A type and floor pair with no area is dropped, so unused pairs leave no empty
                // rows.
                if (total == 0) continue;
                // The amount is total area times multiplier times unit price; for example, 100 m2
                // at 1.2 and 3000 gives 360000.
                var multiplier = project.MultiplierOf(type);
                rows.Add(new FormworkRow(type.Name, floor.Name, count, sideSum, bottomSum, manualSum, adjustSum,
                    multiplier, type.UnitPrice, total * multiplier * type.UnitPrice));
            }
        }
        return rows;
    }

    /// <summary>
    /// In the Guid.Empty bucket an item matches when its floor can't be found; otherwise the floor
    /// ids must be equal.
    /// </summary>
    private static bool MatchesFloor(ConcreteProject project, Guid itemFloorId, Guid floorId)
        => floorId == Guid.Empty
            ? project.FindFloor(itemFloorId) is null
            : itemFloorId == floorId;

    public static FormworkRow Total(IReadOnlyList<FormworkRow> rows)
    {
        // The total multiplier is the summed AdjustedM2 over the summed TotalM2, so larger rows
        // weigh more: 150 over 125 gives 1.2. With no area at all it falls back to 1 instead of
        // dividing by zero.
        var total = rows.Sum(r => r.TotalM2);
        var weighted = rows.Sum(r => r.AdjustedM2);
        return new("合計", "", rows.Sum(r => r.Count),
            rows.Sum(r => r.SideM2), rows.Sum(r => r.BottomM2), rows.Sum(r => r.ManualM2), rows.Sum(r => r.AdjustmentM2),
            total == 0 ? 1 : weighted / total, 0, rows.Sum(r => r.AmountYen));
    }

    /// <summary>打設区画集計。部材を区画×日付×グレードでまとめる。</summary>
    public static List<PourRow> ByPourZone(ConcreteProject project, QuantityCalculator calculator)
    {
        var rows = new List<PourRow>();
        // A project that doesn't use pour zones gets an empty table.
        if (!project.UsesPourZones) return rows;

        // Zone dates print as yyyy/MM/dd, where / is the current culture's date separator, and a
        // zone without a date shows an empty string. The Guid.Empty bucket gathers members whose
        // zone lookup returns null.
        var zones = project.OrderedPourZones
            .Select(z => (Id: z.Id, Name: z.Name, Date: z.Date is { } d ? $"{d:yyyy/MM/dd}" : ""))
            .Append((Id: Guid.Empty, Name: "（区画なし）", Date: ""));
        foreach (var zone in zones)
        {
            var members = project.ConcreteMembers.Where(m => (project.PourZoneOf(m)?.Id ?? Guid.Empty) == zone.Id).ToList();
            if (members.Count == 0) continue;
            foreach (var grade in project.OrderedGrades)
            {
                var group = members.Where(m => project.GradeOf(m) == grade).ToList();
                // Each zone splits into one row per grade that has members there; unlike the grade
                // table, the project's concrete adjustment entries are not added here.
                if (group.Count == 0) continue;
                double net = 0, adjustment = 0, formwork = 0;
                foreach (var member in group)
                {
                    var quantity = calculator.Of(member);
                    net += quantity.NetM3 + quantity.FurringM3;
                    adjustment += quantity.AdjustmentM3;
                    // Formwork area is the member's whole formwork total, not split by type.
                    formwork += calculator.FormworkOf(member).TotalM2;
                }
                var order = project.OrderVolumeM3(grade, net + adjustment);
                rows.Add(new PourRow(zone.Name, zone.Date, grade.DisplayName, group.Count,
                    net, adjustment, project.LossRateOf(grade), order, formwork));
            }
        }
        return rows;
    }

    /// <summary>
    /// The loss rate is zeroed in the total because it varies by grade.
    /// </summary>
    public static PourRow Total(IReadOnlyList<PourRow> rows) => new(
        "合計", "", "", rows.Sum(r => r.Count),
        rows.Sum(r => r.NetM3), rows.Sum(r => r.AdjustmentM3), 0,
        rows.Sum(r => r.OrderM3), rows.Sum(r => r.FormworkM2));

    /// <summary>
    /// Sums each member's volumes and formwork areas into one row; the net includes furring volume,
    /// and the count is the number of members passed in.
    /// </summary>
    private static SummaryRow Aggregate(string floor, string kind, List<Member> members, QuantityCalculator calculator)
    {
        double gross = 0, deducted = 0, net = 0, adjustment = 0;
        double sideM2 = 0, bottomM2 = 0, manualM2 = 0, adjustmentM2 = 0;
        foreach (var member in members)
        {
            var quantity = calculator.Of(member);
            var formwork = calculator.FormworkOf(member);
            gross += quantity.GrossM3;
            deducted += quantity.DeductedM3;
            net += quantity.NetM3 + quantity.FurringM3;
            adjustment += quantity.AdjustmentM3;
            sideM2 += formwork.SideM2;
            bottomM2 += formwork.BottomM2;
            manualM2 += formwork.ManualM2;
            adjustmentM2 += formwork.AdjustmentM2;
        }
        return new(floor, kind, members.Count, gross, deducted, net, adjustment,
            sideM2, bottomM2, manualM2, adjustmentM2);
    }
}
