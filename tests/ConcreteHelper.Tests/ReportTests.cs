/*
 * Checks the quantity reports against QuantityCalculator and their output as CSV text, a printed
 * document, an Excel workbook and a PDF. SmallProject gives three directly entered members whose
 * volumes add up by hand. Parts gathers two built reports and a free-text section, which the
 * print, Excel and PDF tests share. The Purchased stub returns true for all three licence checks.
 */
using System.Drawing.Printing;
using System.Globalization;
using ClosedXML.Excel;
using ConcreteHelper.App;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;
using ConcreteHelper.App.Reporting;

namespace ConcreteHelper.Tests;

public class ReportTests
{
    /// <summary>Only a test may answer purchased: the exports refuse the program's trial licence.</summary>
    private sealed class Purchased : ILicenseService
    {
        public bool IsPurchased => true;
        public bool CanPrint => true;
        public bool CanExport => true;
    }

    /// <summary>Three directly entered members (no drawing, no calibration) on two floors.</summary>
    private static (ConcreteProject, QuantityCalculator) SmallProject()
    {
        var p = new ConcreteProject();
        // The volume is expected from the typed area times the height, with no drawing or
        // calibration.
        Member Add(string name, int floor, int kind, double areaM2, double heightMm, double formworkM2)
        {
            var m = new Member
            {
                Name = name, FloorId = p.Floors[floor].Id, KindId = p.Kinds[kind].Id, Shape = ShapeKind.DirectArea,
                DirectAreaM2 = areaM2, HeightMm = heightMm, DirectFormworkM2 = formworkM2,
            };
            p.AddMember(m);
            return m;
        }
        Add("C1", 0, 0, 0.36, 3000, 7.2);
        // 20 m² × 0.15 m = 3 m³, plus a 0.25 m³ adjustment: 3.25 m³.
        Add("S1, 通り芯 A", 0, 5, 20, 150, 20).ConcreteAdjustmentM3 = 0.25;
        // 0.25 m² × 3 m × 2 = 1.5 m³.
        Add("C2", 1, 0, 0.25, 3000, 6).Count = 2;
        return (p, new QuantityCalculator(p));
    }

    /// <summary>
    /// Reads exported numbers with the invariant culture, so a machine culture with a decimal comma
    /// doesn't change them.
    /// </summary>
    private static double Number(string cell) => double.Parse(cell, CultureInfo.InvariantCulture);

    [Fact]
    public void SummaryTotalAgreesWithCalculator()
    {
        var (p, calc) = SmallProject();
        var rows = QuantityExport.Rows(ReportKind.Summary, p, calc);
        var header = rows[0].ToList();
        var total = rows.Last();

        Assert.Equal("合計", total[0]);
        Assert.Equal(5, rows.Count); // header, 1F 柱, 1F スラブ, 2F 柱 and the total
        // 1.08 + 3.25 + 1.5 = 5.83 m³.
        Assert.Equal(0.36 * 3 + 20 * 0.15 + 0.25 + 0.25 * 3 * 2, calc.ProjectNetM3(), 6);
        // Columns are found by their header text rather than by position.
        Assert.Equal(calc.ProjectNetM3(), Number(total[header.IndexOf("体積計(m3)")]), 3);
        Assert.Equal(calc.ProjectFormworkM2(), Number(total[header.IndexOf("型枠計(m2)")]), 2);
    }

    [Fact]
    public void EachReportGroupYieldsRows()
    {
        var (p, calc) = SmallProject();
        p.RebarAdjustments.Add(new RebarAdjustment { Name = "差し筋", Size = "D13", MassKg = 12.5, FloorId = p.Floors[0].Id, KindId = p.Kinds[0].Id });
        // Each report group must hold at least one report that builds with rows.
        foreach (ConcreteReports.ReportGroup group in Enum.GetValues(typeof(ConcreteReports.ReportGroup)))
            Assert.Contains(ConcreteReports.All.Where(k => ConcreteReports.GroupOf(k) == group),
                kind => ConcreteReports.Build(kind, p, calc) is { Rows.Count: > 0 });
        // The per-member concrete detail closes each floor with its subtotal, then the grand total.
        var detail = QuantityExport.Rows(ReportKind.ConcreteDetail, p, calc).Select(r => r[0]).ToList();
        // The first floor holds C1 and S1, the second C2.
        Assert.Equal(["階", p.Floors[0].Name, p.Floors[0].Name, p.Floors[0].Name + " 計", p.Floors[1].Name, p.Floors[1].Name + " 計", "合計"], detail);
    }

    [Fact]
    public void CsvQuotesCellsHoldingTheSeparator()
    {
        var (p, calc) = SmallProject();
        // Drops the trailing line break, then splits on either line ending.
        var lines = QuantityExport.Build(ReportKind.Members, p, calc, ",").TrimEnd().Split(["\r\n", "\n"], StringSplitOptions.None);

        Assert.Equal("階,部位,名称,形状,幅(mm),高さ(mm),数,体積(m3),型枠(m2),図面,ページ,備考", lines[0]);
        Assert.Equal(5, lines.Length);
        // The comma in the name forces quoting; 3.250 is the slab's volume with its adjustment.
        Assert.Contains(lines, l => l.Contains(",\"S1, 通り芯 A\",直接入力,,150,1,3.250,20.00,,,"));
    }

    private static List<IReportPart> Parts(ConcreteProject p, QuantityCalculator calc)
    {
        var flow = new FlowSection { Title = "説明" };
        // A bold heading kept with the item after it, then a rule.
        flow.Items.Add(new FlowItem { Kind = FlowItemKind.Text, Text = "見出し", Bold = true, KeepWithNext = 1 });
        flow.Items.Add(new FlowItem { Kind = FlowItemKind.Rule });
        // Build returns a nullable report; both kinds are expected to build here.
        return [ConcreteReports.Build(ReportKind.Summary, p, calc)!, ConcreteReports.Build(ReportKind.Members, p, calc)!, flow];
    }

    [Fact]
    public void ReportDocumentPrintsCoverAndEachPartOnItsPages()
    {
        var (p, calc) = SmallProject();
        var parts = Parts(p, calc);
        // A table longer than one page repeats its header on the next.
        var longTable = new ReportSection { Title = "長い表", Columns = [new ReportColumn { Header = "番号", Weight = 4, Right = true }] };
        // 60 rows overflow one page, so the table takes two.
        for (int i = 0; i < 60; i++) longTable.Rows.Add(new ReportRow { Cells = [i.ToString()] });
        parts.Add(longTable);
        using var doc = new ReportDocument(ConcreteReports.Cover(p, calc), parts, new Purchased(), p.DisplayName);
        // Collects the pages in memory instead of sending them to a printer.
        var controller = new PreviewPrintController();
        doc.PrintController = controller;
        doc.Print();

        var pages = controller.GetPreviewPageInfo();
        Assert.Equal(1 + 3 + 2, pages.Length); // cover, summary, members, flow, the long table on two pages
    }

    [Fact]
    public void ExcelHoldsCoverAndOneSheetPerPart()
    {
        var (p, calc) = SmallProject();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            ExcelExport.Write(path, ConcreteReports.Cover(p, calc), Parts(p, calc));
            using var book = new XLWorkbook(path);
            Assert.Equal(["表紙", QuantityExport.Title(ReportKind.Summary), QuantityExport.Title(ReportKind.Members), "説明"],
                book.Worksheets.Select(s => s.Name));
            // ClosedXML counts sheets from 1, so sheet 2 is the summary after the cover.
            var summary = book.Worksheet(2);
            Assert.Equal("合計", summary.LastRowUsed().Cell(1).GetString());
            // Column 8 of the total row holds the summary's volume total.
            Assert.Equal(calc.ProjectNetM3(), summary.LastRowUsed().Cell(8).GetDouble(), 3);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PdfHoldsThePrintedPages()
    {
        var (p, calc) = SmallProject();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        try
        {
            // With no cover, the three parts give three pages.
            using var doc = new ReportDocument(null, Parts(p, calc), new Purchased(), p.DisplayName);
            PdfReportWriter.Write(doc, path);
            Assert.Equal(3, PdfDocumentSource.Load(path).PageCount);
        }
        finally { File.Delete(path); }
    }
}
