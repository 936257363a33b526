/*
 * Prints a fixed list of PDF drawing pages, one per printed sheet. For each sheet, the printing
 * system raises QueryPageSettings and then PrintPage, and both read the shared cursor _index;
 * BeginPrint resets that cursor to zero at the start of each run. PrintPage sizes the page with
 * FitToPage and picks a bitmap scale with RenderScale. It then draws the output of
 * MeasureDrawing.Render into that rectangle. Real printing is cancelled in BeginPrint unless the
 * licence allows it, while preview always runs.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;
using ConcreteHelper.App.Ui;

namespace ConcreteHelper.App.Printing;

/// <summary>
/// 図面(PDF)を印刷する。各ページは用紙の余白内に縦横比を保って収め、
/// 中央に置く(<see cref="FitToPage"/>)。
///
/// 印刷は、選んだ表示と同じ描画を、その場で印刷解像度(最大300DPI)に
/// レンダリングして使う。横長・縦長の図面は、用紙の向きを図面に合わせて
/// 切り替える(PrintPage の回転は使わず、QueryPageSettings で用紙の向きを変える)。
/// </summary>
public sealed class DrawingPrinter : IDisposable
{
    /// <summary>印刷解像度の上限(DPI)</summary>
    const double MaxDpi = 300;
    /// <summary>描画する画像の画素数の上限</summary>
    const double MaxPixels = 3.0e7;

    readonly ConcreteProject _project;
    readonly List<(PdfDocumentSource Source, int Page)> _pages;
    readonly bool _legend;
    readonly DrawingColorBy _colorBy;
    readonly ILicenseService _license;

    /// <summary>印刷するページ数</summary>
    public int PageCount => _pages.Count;
    /// <summary>ダイアログに渡して印刷する印刷元</summary>
    public PrintDocument Document { get; } = new();

    /// <param name="colorBy">図面の色分け</param>
    public DrawingPrinter(ConcreteProject project,
        IEnumerable<(PdfDocumentSource Source, int Page)> pages,
        bool legend, string documentName, ILicenseService license,
        DrawingColorBy colorBy = DrawingColorBy.Kind)
    {
        _project = project;
        // ToList fixes the page list once, so the page count and order stay the same for every
        // preview or print run of this instance.
        _pages = pages.ToList();
        _legend = legend;
        _colorBy = colorBy;
        _license = license;
        Document.DocumentName = documentName;
        // Graphics の起点は常に用紙の左上、MarginBounds で図面を置く。
        Document.OriginAtMargins = false;
        Document.PrintPage += OnPrintPage;
        Document.BeginPrint += OnBeginPrint;
        Document.QueryPageSettings += OnQueryPageSettings;
    }

    /// <summary>印刷するページを、印刷する範囲で決める。登録の無いページは除く</summary>
    public static List<(PdfDocumentSource Source, int Page)> SelectPages(
        ConcreteProject project, PdfDocumentSource? current, int currentPage,
        DrawingRange range)
    {
        // With no current drawing, both current-page and current-drawing ranges give an empty
        // list. The current-page and current-drawing cases take pages as they are, and only the
        // remaining ranges are filtered to pages with members.
        return range switch
        {
            DrawingRange.CurrentPage => current is null
                ? new List<(PdfDocumentSource, int)>()
                : new List<(PdfDocumentSource, int)>(1) { (current, currentPage) },
            DrawingRange.CurrentDrawing => current is null
                ? new List<(PdfDocumentSource, int)>()
                : Enumerable.Range(0, current.PageCount).Select(p => (current, p)).ToList(),
            _ => PagesWithMembers(project)
        };
    }

    /// <summary>登録のある（印刷される図面）ページを、印刷する順(図面の登録順)で</summary>
    public static List<(PdfDocumentSource Source, int Page)> PagesWithMembers(
        ConcreteProject project)
    {
        var result = new List<(PdfDocumentSource, int)>();
        foreach (var doc in project.Drawings)
        {
            for (var p = 0; p < doc.PageCount; p++)
            {
                // Pages with no members are skipped, so a drawing with none contributes nothing
                // and the result may be empty.
                if (project.MembersOn(doc, p).Any())
                {
                    result.Add((doc, p));
                }
            }
        }
        return result;
    }

    void OnBeginPrint(object? sender, PrintEventArgs e)
    {
        // Resetting here lets a second preview or print of the same Document start again from the
        // first page.
        _index = 0;
        // Preview is always allowed. Real printing needs the licence. (Mono raises BeginPrint
        // without the print action, so the preview controller is asked as well.)
        if (e.PrintAction == PrintAction.PrintToPreview || Document.PrintController.IsPreview || _license.CanPrint)
        {
            return;
        }
        // 体験版では実印刷を止める。
        e.Cancel = true;
        // The message follows e.Cancel, so the print job is already stopped whatever the user
        // answers.
        MessageBox.Show(
            "体験版では印刷できません。" + Environment.NewLine +
            "プレビューでの確認は、体験版でも制限なくお使いいただけます。",
            "印刷", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void OnQueryPageSettings(object? sender, QueryPageSettingsEventArgs e)
    {
        if (_index >= _pages.Count)
        {
            return;
        }
        // QueryPageSettings runs before the matching PrintPage, and _index is only advanced after
        // a page is drawn, so this reads the page about to print.
        var (doc, pageIndex) = _pages[_index];
        // 紙の向き(横長・縦長)は図面の形に合わせて切り替える。
        var size = doc.PageSizes[pageIndex];
        // A square page is not wider than tall, so it prints portrait.
        e.PageSettings.Landscape = size.Width > size.Height;
    }

    int _index;

    void OnPrintPage(object? sender, PrintPageEventArgs e)
    {
        // A missing Graphics or a cursor past the end ends the job rather than throwing.
        if (_index >= _pages.Count || e.Graphics is null)
        {
            e.HasMorePages = false;
            return;
        }
        var (doc, pageIndex) = _pages[_index];
        var pagePt = doc.PageSizes[pageIndex];
        var area = FitToPage(pagePt, e.MarginBounds);
        var scale = RenderScale(pagePt, area);
        using (var bmp = MeasureDrawing.Render(
            _project, doc, pageIndex, scale, _legend, _colorBy))
        {
            var g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, area);
        }
        _index++;
        // The cursor moves only after drawing, so the next QueryPageSettings sees the next page.
        e.HasMorePages = _index < _pages.Count;
    }

    /// <summary>用紙の余白内に、図面を縦横比を保って最大に収め、中央に置いた矩形
    /// (1/100インチ単位)。</summary>
    public static RectangleF FitToPage(SizeF pagePt, Rectangle area)
    {
        // k converts hundredths of an inch to points (×72/100) and keeps the smaller ratio.
        // Example: an 842×595 pt page in a 1000×750 area gives 0.855 against 0.908. The result is
        // then 1000 wide and about 707 high, offset about 22 down to centre it.
        var k = Math.Min(
            (double)area.Width / pagePt.Width * 72 / 100,
            (double)area.Height / pagePt.Height * 72 / 100);
        return new RectangleF(
            area.X + (float)(area.Width - pagePt.Width * k * 100 / 72) / 2f,
            area.Y + (float)(area.Height - pagePt.Height * k * 100 / 72) / 2f,
            (float)(pagePt.Width * k * 100 / 72),
            (float)(pagePt.Height * k * 100 / 72));
    }

    /// <summary>印刷に使う <see cref="MeasureDrawing.Render"/> の倍率
    /// (印刷解像度は最大300DPI、画素数は上限まで)。</summary>
    public static double RenderScale(SizeF pagePt, RectangleF target)
    {
        // Target width in inches times 300 DPI gives pixels, divided by page points gives pixels
        // per point, clamped to 1..300/72. Example: 1000 and 842 pt give 3.56. That is about 6.4e6
        // pixels, under the cap, so it is kept. The pixel cap can still push the scale below 1.
        var scale = Math.Min(Math.Max(target.Width / 100d * MaxDpi / pagePt.Width, 1), MaxDpi / 72);
        // 画素数が上限を超えないように縮小する。
        var need = pagePt.Width * scale * pagePt.Height * scale;
        if (need > MaxPixels)
        {
            // The square root scales both sides so that the width times the height lands exactly
            // on MaxPixels.
            scale *= Math.Sqrt(MaxPixels / need);
        }
        return scale;
    }

    public void Dispose() => Document.Dispose();
}
