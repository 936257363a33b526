/*
 * Turns the string tables from QuantityExport into printable report sections. The first row
 * becomes the column headers, and the remaining rows become body rows with total lines
 * highlighted. Column alignment and width weights are inferred from the cell contents. The class
 * also maps report kinds to print groups and default selections, and fills cover data from the
 * project info and the calculator totals.
 */
using System.Globalization;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Reporting;

/// <summary>数量表の行データから印刷用の帳票セクションと表紙情報を組み立てる。</summary>
public static class ConcreteReports
{
    /// <summary>
    /// MaxWeight caps ordinary columns; MaxWrapWeight caps wide text columns, which are halved
    /// first.
    /// </summary>
    private const int MaxWeight = 20;
    private const int MaxWrapWeight = 34;

    public static string GroupName(ReportGroup group) => group switch
    {
        ReportGroup.Concrete => "コンクリート",
        ReportGroup.Formwork => "型枠",
        ReportGroup.Rebar => "鉄筋",
        _ => "共通",
    };

    /// <summary>
    /// Kinds not listed that are named with a "Rebar" prefix fall into Rebar; every other kind
    /// falls into Concrete.
    /// </summary>
    public static ReportGroup GroupOf(ReportKind kind) => kind switch
    {
        ReportKind.Summary or ReportKind.Members => ReportGroup.Common,
        ReportKind.FormworkSummary or ReportKind.FormworkDetail or ReportKind.FormulaFormwork => ReportGroup.Formwork,
        _ when kind.ToString().StartsWith("Rebar", StringComparison.Ordinal) => ReportGroup.Rebar,
        _ => ReportGroup.Concrete,
    };

    /// <summary>既定で印刷対象にする帳票。</summary>
    public static bool DefaultChecked(ReportKind kind) =>
        kind is ReportKind.Summary or ReportKind.GradeSummary or ReportKind.FormworkSummary;

    public static ReportSection? Build(ReportKind kind, ConcreteProject project, QuantityCalculator calculator)
    {
        var rows = QuantityExport.Rows(kind, project, calculator);
        // A table that has only a header row, or no rows at all, yields no section.
        if (rows.Count <= 1) return null;

        var header = rows[0];
        var body = rows.Skip(1).ToList();
        var section = new ReportSection
        {
            Title = QuantityExport.Title(kind),
            Columns = Columns(header, body),
            Landscape = header.Length > 7,
            SmallFont = header.Length > 12,
        };
        foreach (var row in body)
        {
            // 合計・全階・小計の行は太字と網掛けで目立たせる。
            bool total = row.Length != 0
                && (row[0].StartsWith("合計", StringComparison.Ordinal)
                    || row[0] == "全階"
                    || row[0].EndsWith(" 計", StringComparison.Ordinal));
            section.Rows.Add(new ReportRow { Cells = row, Bold = total, Shade = total });
        }
        return section;
    }

    public static CoverInfo Cover(ConcreteProject project, QuantityCalculator calculator) => new()
    {
        ProjectName = project.Info.Name.Length > 0 ? project.Info.Name : project.DisplayName,
        Site = project.Info.Site,
        Author = project.Info.Author,
        Date = DateTime.Now.ToString("yyyy年M月d日"),
        Memo = project.Info.Memo,
        TotalM3 = calculator.ProjectNetM3(),
        TotalM2 = calculator.ProjectFormworkM2(),
    };

    private static ReportColumn[] Columns(string[] header, List<string[]> body)
    {
        var columns = new ReportColumn[header.Length];
        for (int i = 0; i < header.Length; i++)
        {
            int filled = 0;
            int numeric = 0;
            // The width starts from the header, so a column with no values is still as wide as its
            // title.
            int width = PrintedWidth(header[i]);
            foreach (var row in body)
            {
                if (i >= row.Length || row[i].Length == 0) continue;
                filled++;
                // NumberStyles.Any with the invariant culture also accepts values such as
                // "1,234.5" as numeric.
                if (double.TryParse(row[i], NumberStyles.Any, CultureInfo.InvariantCulture, out _)) numeric++;
                width = Math.Max(width, PrintedWidth(row[i]));
            }

            // 値の入った行の 8 割以上が数値なら右寄せの数値列とする。
            bool right = filled > 0 && numeric * 5 >= filled * 4;
            bool wide = !right && width > MaxWeight;
            columns[i] = new ReportColumn
            {
                Header = header[i],
                Weight = wide ? Math.Min(Math.Max(width / 2f, MaxWeight), MaxWrapWeight) : Math.Min(Math.Max(width, 4), MaxWeight),
                Right = right,
                Wrap = !right,
            };
        }
        return columns;
    }

    /// <summary>半角（ASCII と半角カナ）を 1、それ以外を 2 と数えた印字幅。</summary>
    private static int PrintedWidth(string text)
    {
        int width = 0;
        foreach (char ch in text)
            width += ch < 128 || (ch >= 0xFF61 && ch <= 0xFF9F) ? 1 : 2;
        return width;
    }

    public static readonly ReportKind[] All =
    {
        ReportKind.Summary,
        ReportKind.GradeSummary,
        ReportKind.FormworkSummary,
        ReportKind.PourZoneSummary,
        ReportKind.ConcreteDetail,
        ReportKind.FormworkDetail,
        ReportKind.Members,
        ReportKind.Deductions,
        ReportKind.Openings,
        ReportKind.FormulaConcrete,
        ReportKind.FormulaFormwork,
        ReportKind.RebarSummary,
        ReportKind.RebarByPart,
        ReportKind.RebarDetail,
        ReportKind.RebarRatio,
        ReportKind.RebarJoints,
        ReportKind.RebarTemplates,
        ReportKind.RebarLength,
    };

    public enum ReportGroup
    {
        Common,
        Concrete,
        Formwork,
        Rebar,
    }
}
