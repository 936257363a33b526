/*
 * Writes an optional cover sheet and the report parts into one ClosedXML workbook, then saves it
 * to the given path. Write adds the cover first, then one sheet per part in list order. Each sheet
 * is named through SheetName, which makes the name valid and unique among the sheets already in
 * the book. Rows go through Put, which turns numeric text into numeric cells whose format keeps
 * the report's decimals. A part that is neither a ReportSection nor a FlowSection still gets a
 * sheet, left empty.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace ConcreteHelper.App.Reporting;

/// <summary>帳票を 1 つの Excel ファイルに書き出す。表紙と帳票ごとに 1 シート。数値はセルに数として入れる。</summary>
public static class ExcelExport
{
    public static void Write(string path, CoverInfo? cover, IReadOnlyList<IReportPart> parts)
    {
        using var book = new XLWorkbook();
        if (cover is not null)
        {
            var sheet = book.Worksheets.Add("表紙");
            sheet.Cell(1, 1).Value = cover.Title;
            sheet.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(16);
            // Each label pairs with an XLCellValue, so the totals rounded to 3 and 2 places stay
            // numeric cells rather than text.
            var lines = new (string, XLCellValue)[]
            {
                ("物件名", cover.ProjectName), ("工事場所", cover.Site), ("作成者", cover.Author), ("作成日", cover.Date),
                ("コンクリート 合計 (m3)", Math.Round(cover.TotalM3, 3)), ("型枠 合計 (m2)", Math.Round(cover.TotalM2, 2)),
                ("備考", cover.Memo),
            };
            // Cover lines start at row 3, which leaves row 2 blank under the title.
            for (int i = 0; i < lines.Length; i++)
            {
                sheet.Cell(i + 3, 1).SetValue(lines[i].Item1).Style.Font.SetBold();
                sheet.Cell(i + 3, 2).Value = lines[i].Item2;
            }
            sheet.Column(1).Width = 24;
            sheet.Column(2).Width = 48;
        }

        foreach (var part in parts)
        {
            // The sheet is added only after SheetName has checked the name against the sheets
            // already in the book.
            var sheet = book.Worksheets.Add(SheetName(book, part.Title));
            int row = 1;
            if (part is ReportSection s)
            {
                // Row 1 is the header, bold and shaded, and FreezeRows(1) keeps it in view while
                // scrolling.
                Put(sheet, row++, s.Columns.Select(c => c.Header).ToArray(), bold: true, shade: true);
                // A row without Cells writes its Text in column A alone.
                foreach (var r in s.Rows) Put(sheet, row++, r.Cells ?? [r.Text], r.Bold, r.Shade);
                // Width is the column weight times 1.3, with a floor of 6: a weight of 20 gives
                // 26, and a weight of 3 gives 6.
                for (int i = 0; i < s.Columns.Length; i++) sheet.Column(i + 1).Width = Math.Max(6, s.Columns[i].Weight * 1.3);
                sheet.SheetView.FreezeRows(1);
            }
            else if (part is FlowSection f)
            {
                // Rules, spacers and drawn items leave an empty row; text and cells are written as they are.
                foreach (var item in f.Items)
                    Put(sheet, row++, item.Kind switch
                    {
                        FlowItemKind.Text => [item.Text],
                        FlowItemKind.TableHeader or FlowItemKind.Cells => item.Cells ?? [item.Text],
                        _ => [],
                    }, item.Bold || item.Kind == FlowItemKind.TableHeader, item.Shade);
            }
        }
        // A workbook needs a sheet; with nothing chosen it holds an empty one.
        if (book.Worksheets.Count == 0) book.Worksheets.Add("帳票");
        book.SaveAs(path);
    }

    /// <summary>Writes one row; cells that read as invariant numbers become numbers.</summary>
    private static void Put(IXLWorksheet sheet, int row, string[] cells, bool bold, bool shade)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            var cell = sheet.Cell(row, i + 1);
            var text = cells[i] ?? "";
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separator, so "1,234" stays text.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                cell.Value = number;
                // The report's own digits stay: "12.50" shows as 12.50, not 12.5.
                int dot = text.IndexOf('.');
                // For "12.50", dot is 2 and the length is 5, so 5 - 2 - 1 = 2 zeros give the
                // format "0.00". For "3" there is no dot, so the format is "0".
                cell.Style.NumberFormat.Format = dot < 0 ? "0" : "0." + new string('0', text.Length - dot - 1);
            }
            else cell.Value = text;
        }
        // Math.Max keeps a one-cell range for an empty row, so bold and shading on a spacer row
        // still reach column A.
        var range = sheet.Range(row, 1, row, Math.Max(1, cells.Length));
        if (bold) range.Style.Font.SetBold();
        if (shade) range.Style.Fill.SetBackgroundColor(XLColor.FromArgb(230, 230, 230));
    }

    /// <summary>A sheet name Excel accepts: no []:*?/\, at most 31 characters, unique in the book.</summary>
    private static string SheetName(XLWorkbook book, string title)
    {
        // Excel refuses these characters, and an apostrophe at either end, so "A/B" becomes "A_B"
        // and a title of 'X' becomes X.
        var name = new string(title.Select(c => "[]:*?/\\".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim('\'');
        if (name.Length == 0) name = "帳票";
        if (name.Length > 31) name = name.Substring(0, 31);
        // The stem is cut to 26 characters so a suffix still fits in 31: " (2)" makes 30 and "
        // (10)" makes 31.
        var stem = name.Length > 26 ? name.Substring(0, 26) : name;
        for (int n = 2; book.Worksheets.Contains(name); n++) name = $"{stem} ({n})";
        return name;
    }
}
