/*
 * Turns each report kind into a list of string rows, header first, with numbers written in the
 * invariant culture to each column's digit count. Rows chooses a kind's columns with T, Q and V
 * and fills a Table from the project and the quantity calculator, or from a RebarCalculator for
 * the rebar kinds. Table.Build appends per-floor subtotals and a grand total by summing the Q
 * columns of the rows that are not already totals. Build joins the rows into delimited text with
 * CSV-style quoting, and Title gives each kind its caption.
 */
using System.Globalization;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Reporting;

/// <summary>
/// 帳票ごとの表（行 0 が列名）。画面の集計タブ、クリップボード、CSV と印刷用の帳票はすべてこの行から作る。
/// 数値は不変カルチャで書き、合計の行は「合計」「全階」で始まるか「 計」で終わる。
/// </summary>
public static class QuantityExport
{
    public static string Title(ReportKind kind) => kind switch
    {
        ReportKind.Summary => "集計表（階×部位）",
        ReportKind.GradeSummary => "コンクリート数量（規格別）",
        ReportKind.FormworkSummary => "型枠数量（種類別）",
        ReportKind.PourZoneSummary => "打設区画集計",
        ReportKind.ConcreteDetail => "コンクリート明細（部材別）",
        ReportKind.FormworkDetail => "型枠明細（部材別）",
        ReportKind.Members => "部材一覧",
        ReportKind.Deductions => "控除（部材の重なり）",
        ReportKind.Openings => "開口・吹抜け",
        ReportKind.FormulaConcrete => "計算式（コンクリート体積）",
        ReportKind.FormulaFormwork => "計算式（型枠面積）",
        ReportKind.RebarSummary => "鉄筋集計（径別）",
        ReportKind.RebarByPart => "鉄筋集計（階×部位×径）",
        ReportKind.RebarDetail => "鉄筋明細（部材別）",
        ReportKind.RebarLength => "鉄筋長さ表",
        ReportKind.RebarRatio => "配筋比の照合",
        ReportKind.RebarJoints => "継手箇所数",
        ReportKind.RebarTemplates => "配筋の型",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Rows are joined with Environment.NewLine and one more is appended, so the last row is
    /// terminated too. Escape quotes against the same separator the caller passes, so with a comma
    /// a"b becomes "a""b".
    /// </summary>
    public static string Build(ReportKind kind, ConcreteProject project, QuantityCalculator calculator, string separator) =>
        string.Join(Environment.NewLine, Rows(kind, project, calculator)
            .Select(row => string.Join(separator, row.Select(cell => Escape(cell, separator))))) + Environment.NewLine;

    /// <summary>A cell holding the separator, a quote or a line break is quoted as CSV does.</summary>
    private static string Escape(string cell, string separator) =>
        cell.Contains(separator) || cell.IndexOfAny(['"', '\n', '\r']) >= 0
            ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;

    /// <summary>
    /// The first switch handles the concrete, formwork and formula kinds by returning. Any kind it
    /// does not match falls through to the second switch, whose default builds the rebar template
    /// table.
    /// </summary>
    public static List<string[]> Rows(ReportKind kind, ConcreteProject project, QuantityCalculator calculator)
    {
        // A floor that is not found shows as （不明） and an unknown kind as empty text, so the row is
        // kept rather than dropped.
        string Floor(Guid id) => project.FindFloor(id)?.Name ?? "（不明）";
        string Kind(Guid id) => project.FindKind(id)?.Name ?? "";
        // Members in the order of the tables: floor, kind priority, then their own order.
        IEnumerable<Member> Sorted(IEnumerable<Member> members) => members
            .OrderBy(m => project.FindFloor(m.FloorId)?.Order ?? int.MaxValue)
            .ThenBy(m => project.FindKind(m.KindId)?.Priority ?? int.MaxValue).ThenBy(m => m.Order);
        // Looks up the member's drawing by id and asks the project for that page's calibration.
        // When the drawing is not found, null is passed as the drawing.
        Pdf.PageCalibration? Cal(Member m) =>
            project.TryGetCalibration(project.Drawings.FirstOrDefault(d => d.Id == m.DrawingId), m.PageIndex);
        // Digits for the quantity columns: 1.23456 m3 prints as 1.235, m2 values get 2 places and
        // kg values 1.
        const int M3 = 3, M2 = 2, Kg = 1;
        Table t;
        switch (kind)
        {
            // Build(false) adds only a closing 合計 row, which sums 数 through 型枠計 because those are
            // Q columns.
            case ReportKind.Summary:
                t = new(T("階"), T("部位"), Q("数", 0), Q("総体積(m3)", M3), Q("控除(m3)", M3), Q("正味(m3)", M3),
                    Q("増減(m3)", M3), Q("体積計(m3)", M3), Q("側面(m2)", M2), Q("下面(m2)", M2), Q("手入力(m2)", M2),
                    Q("増減(m2)", M2), Q("型枠計(m2)", M2));
                foreach (var r in QuantitySummary.ByFloorAndKind(project, calculator))
                    t.Add(r.Floor, r.Kind, r.Count, r.GrossM3, r.DeductedM3, r.NetM3, r.ConcreteAdjustmentM3, r.TotalM3,
                        r.SideM2, r.BottomM2, r.ManualM2, r.AdjustmentM2, r.FormworkM2);
                return t.Build(false);
            // ロス率 and 単価 are V columns, so the 合計 row leaves them blank instead of adding rates or
            // prices, while 発注 and 金額 are summed.
            case ReportKind.GradeSummary:
                t = new(T("規格"), T("備考"), Q("数", 0), Q("総体積(m3)", M3), Q("控除(m3)", M3), Q("正味(m3)", M3),
                    Q("増減(m3)", M3), Q("体積計(m3)", M3), V("ロス率", 3), Q("発注(m3)", M3), V("単価(円)", 0), Q("金額(円)", 0));
                foreach (var r in QuantitySummary.ByGrade(project, calculator))
                    t.Add(r.Grade, r.Memo, r.Count, r.GrossM3, r.DeductedM3, r.NetM3, r.AdjustmentM3, r.TotalM3,
                        r.LossRate, r.OrderM3, r.UnitPrice, r.AmountYen);
                return t.Build(false);
            case ReportKind.FormworkSummary:
                t = new(T("種類"), T("階"), Q("数", 0), Q("側面(m2)", M2), Q("下面(m2)", M2), Q("手入力(m2)", M2),
                    Q("増減(m2)", M2), Q("計(m2)", M2), V("割増率", 2), Q("割増後(m2)", M2), V("単価(円)", 0), Q("金額(円)", 0));
                foreach (var r in QuantitySummary.ByFormworkType(project, calculator))
                    t.Add(r.Type, r.Floor, r.Count, r.SideM2, r.BottomM2, r.ManualM2, r.AdjustmentM2, r.TotalM2,
                        r.Multiplier, r.AdjustedM2, r.UnitPrice, r.AmountYen);
                return t.Build(false);
            // 打設日 is a text column, so it is blank on the 合計 row like 区画 and 規格.
            case ReportKind.PourZoneSummary:
                t = new(T("区画"), T("打設日"), T("規格"), Q("数", 0), Q("正味(m3)", M3), Q("増減(m3)", M3), Q("計(m3)", M3),
                    V("ロス率", 3), Q("発注(m3)", M3), Q("型枠(m2)", M2));
                foreach (var r in QuantitySummary.ByPourZone(project, calculator))
                    t.Add(r.Zone, r.Date, r.Grade, r.Count, r.NetM3, r.AdjustmentM3, r.TotalM3, r.LossRate, r.OrderM3, r.FormworkM2);
                return t.Build(false);
            // Build(true) places a subtotal after each run of one floor, and Sorted groups members
            // by floor first. 数 is a V column here, so member counts are not totalled.
            case ReportKind.ConcreteDetail:
                t = new(T("階"), T("部位"), T("名称"), T("規格"), V("数", 0), Q("総体積(m3)", M3), Q("控除(m3)", M3),
                    Q("ふかし(m3)", M3), Q("増減(m3)", M3), Q("計(m3)", M3), T("備考"));
                foreach (var m in Sorted(project.ConcreteMembers))
                {
                    var q = calculator.Of(m);
                    t.Add(Floor(m.FloorId), Kind(m.KindId), m.Name, project.GradeOf(m).DisplayName, m.Count,
                        q.GrossM3, q.DeductedM3, q.FurringM3, q.AdjustmentM3, q.TotalM3, m.ConcreteAdjustmentMemo);
                }
                return t.Build(true);
            case ReportKind.FormworkDetail:
                t = new(T("階"), T("部位"), T("名称"), T("型枠の種類"), Q("側面(m2)", M2), Q("下面(m2)", M2),
                    Q("手入力(m2)", M2), Q("増減(m2)", M2), Q("計(m2)", M2), T("備考"));
                foreach (var m in Sorted(project.ConcreteMembers))
                {
                    var f = calculator.FormworkOf(m);
                    // A member the calculator does not count for formwork shows 型枠を数えない in place
                    // of its adjustment memo.
                    var note = !calculator.CountsFormwork(m) ? "型枠を数えない" : m.FormworkAdjustmentMemo;
                    t.Add(Floor(m.FloorId), Kind(m.KindId), m.Name, project.FormworkTypeOf(m).Name,
                        f.SideM2, f.BottomM2, f.ManualM2, f.AdjustmentM2, f.TotalM2, note);
                }
                return t.Build(true);
            // Voids are listed as 開口, with blank volume and formwork. A width of zero or less is
            // blank, and the page is shown 1-based only when the drawing is found.
            case ReportKind.Members:
                t = new(T("階"), T("部位"), T("名称"), T("形状"), V("幅(mm)", 0), V("高さ(mm)", 0), V("数", 0),
                    Q("体積(m3)", M3), Q("型枠(m2)", M2), T("図面"), V("ページ", 0), T("備考"));
                foreach (var m in Sorted(project.Members))
                {
                    var doc = project.Drawings.FirstOrDefault(d => d.Id == m.DrawingId);
                    t.Add(Floor(m.FloorId), m.IsVoid ? "開口" : Kind(m.KindId), m.Name, ShapeName(m.Shape),
                        m.WidthMm > 0 ? m.WidthMm : null, m.HeightMm, m.Count,
                        m.IsVoid ? null : calculator.Of(m).TotalM3, m.IsVoid ? null : calculator.FormworkOf(m).TotalM2,
                        doc?.DisplayName ?? "", doc is null ? null : m.PageIndex + 1, m.Memo);
                }
                return t.Build(false);
            // Only overlaps whose DeductedId is this member are kept, so each row sits under the
            // member that loses volume. Area and volume are multiplied by the member's count; the
            // height is not.
            case ReportKind.Deductions:
                t = new(T("階"), T("控除される部材"), T("控除する部材"), Q("重なり面積(m2)", M2), V("高さ(m)", 3), Q("控除(m3)", M3));
                foreach (var m in Sorted(project.ConcreteMembers))
                    foreach (var o in calculator.OverlapsFor(m).Where(o => o.DeductedId == m.Id))
                        t.Add(Floor(m.FloorId), $"{Kind(m.KindId)} {m.Name}".Trim(),
                            project.FindMember(o.DeductedById) is { } by ? $"{(by.IsVoid ? "開口" : Kind(by.KindId))} {by.Name}".Trim() : "",
                            o.AreaM2 * m.Count, o.HeightM, o.VolumeM3 * m.Count);
                return t.Build(false);
            // A void with a parent member is a wall opening, and one without is a slab opening or
            // void. Area and face area are scaled by the count here, while the volume is the
            // calculator's GrossM3 taken as it comes.
            case ReportKind.Openings:
                t = new(T("階"), T("名称"), T("種類"), T("開口のある部材"), Q("面積(m2)", M2), Q("見付面積(m2)", M2),
                    V("高さ(mm)", 0), Q("数", 0), Q("体積(m3)", M3));
                foreach (var v in Sorted(project.Voids))
                {
                    var parent = v.ParentMemberId is { } id ? project.FindMember(id) : null;
                    t.Add(Floor(v.FloorId), v.Name, parent is null ? "吹抜け・スラブ開口" : "壁の開口", parent?.Name ?? "",
                        MemberGeometry.AreaM2(v, Cal(v)) * v.Count, MemberGeometry.FaceAreaM2(v, Cal(v)) * v.Count,
                        v.HeightMm, v.Count, calculator.Of(v).GrossM3);
                }
                return t.Build(false);
            case ReportKind.FormulaConcrete or ReportKind.FormulaFormwork:
                var target = kind == ReportKind.FormulaConcrete ? FormulaTarget.Concrete : FormulaTarget.Formwork;
                // The value column is a V column with 3 digits for both kinds, so Build never sums
                // it.
                t = new(T("階"), T("部位"), T("名称"), T(target == FormulaTarget.Concrete ? "規格" : "型枠の種類"), T("式"),
                    V(target == FormulaTarget.Concrete ? "体積(m3)" : "面積(m2)", 3));
                // The table brings its own floor subtotals and grand total.
                foreach (var r in FormulaExport.Table(project, calculator, target))
                {
                    object?[] cells = [r.Floor, r.Kind, r.Name, r.Type, r.Expression, r.Value];
                    // Subtotal rows go in through AddTotal, so they print but are not summed
                    // again, and Build(false, false) adds neither floor subtotals nor 合計.
                    if (r.Subtotal) t.AddTotal(cells); else t.Add(cells);
                }
                return t.Build(false, false);
        }

        // The rebar calculator is built only once a kind has passed through the first switch.
        var rebar = new RebarCalculator(project);
        switch (kind)
        {
            case ReportKind.RebarSummary:
                t = new(T("階"), T("径"), T("鋼種"), Q("本数", 0), Q("長さ(m)", 2), Q("重量(kg)", Kg), Q("継手(箇所)", 0),
                    V("発注(kg)", Kg));
                // The per-floor rows have seven cells, so the eighth column, 発注, prints blank on
                // them and on the per-size rows and is filled only on 合計.
                var byFloor = RebarSummary.BySizeAndFloor(project, rebar);
                foreach (var r in byFloor) t.Add(r.Floor, r.Size, r.Steel, r.Bars, r.LengthM, r.MassKg, r.JointPlaces);
                // BySize works from the per-floor rows. Its rows go in as totals, so Build neither
                // sums them nor counts them in a subtotal.
                var bySize = RebarSummary.BySize(byFloor);
                foreach (var r in bySize) t.AddTotal(r.Floor, r.Size, r.Steel, r.Bars, r.LengthM, r.MassKg, r.JointPlaces);
                // 合計 is the project's rebar mass, with its order mass at the surcharge rate (発注の割増率).
                if (bySize.Count > 0)
                    t.AddTotal("合計", "", "", bySize.Sum(r => r.Bars), bySize.Sum(r => r.LengthM),
                        RebarSummary.TotalMassKg(project, rebar), bySize.Sum(r => r.JointPlaces), rebar.ProjectOrderMassKg());
                // Build(false, false) is used because this table writes its own 合計 row.
                return t.Build(false, false);
            case ReportKind.RebarByPart:
                t = new(T("階"), T("部位"), T("径"), Q("部材数", 0), Q("重量(kg)", Kg));
                // The hand-entered adjustments come last from the summary; sorting brings each to its floor.
                var floorOrder = project.OrderedFloors.Select(f => f.Name).ToList();
                // IndexOf gives the floor's place in OrderedFloors, and a name that is not found
                // sorts last. With floors 1F and 2F, a 2F row sorts as 1. OrderBy is stable, so
                // rows of one floor keep the summary's order before Build(true) adds each floor's
                // 計.
                foreach (var r in RebarSummary.ByFloorKindAndSize(project, rebar)
                    .OrderBy(r => floorOrder.IndexOf(r.Floor) is var i and >= 0 ? i : int.MaxValue))
                    t.Add(r.Floor, r.Kind, r.Size, r.Members, r.MassKg);
                return t.Build(true);
            // 本数 is a V column printed to one decimal, so bar counts are not summed; only 重量 is
            // totalled.
            case ReportKind.RebarDetail:
                t = new(T("階"), T("部位"), T("名称"), T("配筋の型"), T("内容"), T("径"), V("本数", 1), V("長さ(m)", 3),
                    T("式"), Q("重量(kg)", Kg), T("備考"));
                foreach (var r in RebarSummary.Members(project, rebar))
                    t.Add(r.Floor, r.Kind, r.Name, r.Template, r.Detail, r.Size, r.Bars, r.LengthM, r.Formula, r.MassKg, r.Note);
                return t.Build(false);
            // Length, count, unit mass and the breakdown notes are shown per row but not totalled;
            // only 総長 and 重量 are summed.
            case ReportKind.RebarLength:
                t = new(T("階"), T("部位"), T("名称"), T("配筋の型"), T("内容"), T("径"), T("長さの内訳"), V("長さ(m)", 3),
                    T("本数の内訳"), V("本数", 1), Q("総長(m)", 2), V("単位重量(kg/m)", 3), Q("重量(kg)", Kg), T("備考"));
                foreach (var r in RebarSummary.Lengths(project, rebar))
                    t.Add(r.Floor, r.Kind, r.Name, r.Template, r.Detail, r.Size, r.LengthNote, r.LengthM, r.CountNote,
                        r.Bars, r.TotalLengthM, r.UnitMassKgPerM, r.MassKg, r.Note);
                return t.Build(false);
            // A limit of zero or less prints blank. No column here is a Q column, so the closing
            // 合計 row carries only its label.
            case ReportKind.RebarRatio:
                t = new(T("階"), T("部位"), V("重量(kg)", Kg), V("体積(m3)", M3), V("配筋比(kg/m3)", 1), V("目安 下限", 0),
                    V("目安 上限", 0), T("判定"));
                foreach (var r in RebarSummary.Ratios(project, rebar, calculator))
                    t.Add(r.Floor, r.Kind, r.MassKg, r.VolumeM3, r.RatioKgPerM3, r.MinKgPerM3 > 0 ? r.MinKgPerM3 : null,
                        r.MaxKgPerM3 > 0 ? r.MaxKgPerM3 : null, r.Judge);
                return t.Build(false);
            case ReportKind.RebarJoints:
                // Joint places are summed to one decimal on the 合計 row.
                t = new(T("径"), Q("継手(箇所)", 1));
                foreach (var (size, places) in RebarSummary.Joints(project, rebar)) t.Add(size, places);
                return t.Build(false);
            default: // ReportKind.RebarTemplates
                t = new(T("配筋の型"), T("部位"), T("鋼種"), T("配筋"), T("径"), V("本数", 0), V("間隔(mm)", 0),
                    V("段数", 0), T("フック"), T("継手"), T("備考"));
                // Each line of each template gives one row. A count or pitch of zero or less is
                // blank, and the layer count shows at least 1.
                foreach (var tpl in project.OrderedRebarTemplates)
                    foreach (var line in tpl.Lines)
                        t.Add(tpl.Name, Kind(tpl.KindId), project.SteelOf(tpl)?.Name ?? "", line.Describe(), line.Size,
                            line.Count > 0 ? line.Count : null, line.PitchMm > 0 ? line.PitchMm : null, Math.Max(line.Layers, 1),
                            line.Hook ? "あり" : "", tpl.NoJoint ? "なし" : "", line.Memo);
                return t.Build(false);
        }
    }

    /// <summary>
    /// Any ShapeKind value not listed reads as 直接入力.
    /// </summary>
    private static string ShapeName(ShapeKind shape) => shape switch
    {
        ShapeKind.Rectangle => "長方形", ShapeKind.Polygon => "多角形", ShapeKind.Band => "帯",
        ShapeKind.Circle => "円", _ => "直接入力",
    };

    /// <summary>A text column.</summary>
    private static Col T(string name) => new(name, -1, false);

    /// <summary>A quantity column: summed on the total rows.</summary>
    private static Col Q(string name, int digits) => new(name, digits, true);

    /// <summary>A number column left blank on the total rows (sizes, rates, prices).</summary>
    private static Col V(string name, int digits) => new(name, digits, false);

    /// <summary>
    /// Digits below zero marks a text column written as it is, and Sum marks the columns added up
    /// on subtotal and 合計 rows. Column 0 is never summed because it carries the label.
    /// </summary>
    private readonly record struct Col(string Name, int Digits, bool Sum);

    /// <summary>Rows of cells (text, numbers or null for blank), written out with their columns' digits.</summary>
    private sealed class Table(params Col[] columns)
    {
        /// <summary>
        /// Rows are kept in the order added, each flagged when it is already a total.
        /// </summary>
        private readonly List<(object?[] Cells, bool Total)> _rows = [];

        public void Add(params object?[] cells) => _rows.Add((cells, false));

        /// <summary>A row that is already a total (e.g. 全階): shown, but not summed again.</summary>
        public void AddTotal(params object?[] cells) => _rows.Add((cells, true));

        /// <summary>
        /// The header and the rows, then "合計" when there are rows and <paramref name="total"/>; with
        /// <paramref name="perFloor"/>, a "〇〇 計" after each run of one floor (column 0) too, when
        /// there is more than one floor.
        /// </summary>
        public List<string[]> Build(bool perFloor, bool total = true)
        {
            var rows = new List<string[]> { columns.Select(c => c.Name).ToArray() };
            // body holds only the non-total rows; every subtotal and 合計 is computed from it.
            var body = _rows.Where(r => !r.Total).Select(r => r.Cells).ToList();
            // Subtotals appear only when column 0 holds more than one distinct value, because with
            // a single floor its 計 would equal 合計.
            bool floors = perFloor && body.Select(c => c[0]).Distinct().Count() > 1;
            for (int i = 0; i < _rows.Count; i++)
            {
                var (cells, isTotal) = _rows[i];
                rows.Add(Format(cells));
                // A subtotal follows the last row of a run, where the next row's first cell
                // differs or no row follows. Rows 1F, 1F, 2F give 1F 計 after the second row and 2F
                // 計 after the third.
                if (floors && !isTotal && (i + 1 == _rows.Count || !Equals(_rows[i + 1].Cells[0], cells[0])))
                    rows.Add(Format(Sum(cells[0] + " 計", body.Where(c => Equals(c[0], cells[0])))));
            }
            // 合計 sums only the non-total rows, so AddTotal rows and the subtotals just added are
            // not counted twice.
            if (total && body.Count > 0) rows.Add(Format(Sum("合計", body)));
            return rows;
        }

        /// <summary>
        /// Null cells count as 0, so Q values 1.5, null and 2 sum to 3.5. Columns not marked Sum
        /// stay null and print blank.
        /// </summary>
        private object?[] Sum(string label, IEnumerable<object?[]> body)
        {
            var sum = new object?[columns.Length];
            sum[0] = label;
            for (int i = 1; i < columns.Length; i++)
                if (columns[i].Sum) sum[i] = body.Sum(c => Convert.ToDouble(c[i] ?? 0.0, CultureInfo.InvariantCulture));
            return sum;
        }

        /// <summary>
        /// A missing or null cell prints empty, and a text column uses invariant ToString. Number
        /// columns are converted to double and printed with F and the column's digits, so 1234.5
        /// with 2 digits becomes "1234.50" with no grouping.
        /// </summary>
        private string[] Format(object?[] cells) => columns.Select((c, i) => i >= cells.Length || cells[i] is null ? ""
            : c.Digits < 0 ? Convert.ToString(cells[i], CultureInfo.InvariantCulture) ?? ""
            : Convert.ToDouble(cells[i], CultureInfo.InvariantCulture).ToString("F" + c.Digits, CultureInfo.InvariantCulture)).ToArray();
    }
}
