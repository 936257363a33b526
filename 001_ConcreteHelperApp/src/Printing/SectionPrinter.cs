/*
 * Wraps a PrintDocument that prints the section on one A4 page, turned to landscape when the
 * section is at least as long as its vertical span. The constructor wires BeginPrint and
 * PrintPage. BeginPrint blocks real printing unless the license allows it, while preview stays
 * open. PrintPage draws the heading and footer first, then hands the space between them to
 * SectionDrawing.Render. Disposing the printer disposes the document.
 */
using System.Drawing.Printing;

using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Printing;

/// <summary>
/// 断面図の印刷。
///
/// ・1 ページに収める。ページを分けない。
/// ・縦横とも同じ縮尺で描く。
/// ・画面の倍率や表示位置には関与しない。
/// ・体験版ではプレビューは制限せず、印刷のみを止める。
/// </summary>
public sealed class SectionPrinter : IDisposable
{
    /// <summary>
    /// SectionDrawing sizes are expressed in 96-dpi units, while printer Graphics measure in
    /// hundredths of an inch, so one unit here is 100/96 of those.
    /// </summary>
    private const float Unit = 100f / 96f;
    private const string FontFamily = "Yu Gothic UI";

    private readonly SectionModel _model;
    private readonly string _projectName;
    private readonly ILicenseService _license;

    public PrintDocument Document { get; } = new();

    public SectionPrinter(SectionModel model, string projectName, string documentName, ILicenseService license)
    {
        _model = model;
        _projectName = projectName;
        _license = license;

        Document.DocumentName = documentName;
        Document.OriginAtMargins = false;
        // PaperSize dimensions are in hundredths of an inch, so 827 × 1169 is A4.
        Document.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169) { RawKind = (int)PaperKind.A4 };
        Document.DefaultPageSettings.Landscape = IsWide(model);

        Document.PrintPage += OnPrintPage;
        Document.BeginPrint += OnBeginPrint;
    }

    private void OnBeginPrint(object? sender, PrintEventArgs e)
    {
        // Preview passes when either the event reports PrintToPreview or the controller is a
        // preview controller. Only a real print without CanPrint is cancelled.
        if (e.PrintAction == PrintAction.PrintToPreview || Document.PrintController.IsPreview || _license.CanPrint) return;

        e.Cancel = true;
        MessageBox.Show(
            "体験版では印刷できません。" + Environment.NewLine +
            "プレビューでの確認は、体験版でも制限なくお使いいただけます。",
            "印刷", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>断面図は距離が高低差より長いので、横向きにしたほうが 1 ページに収まる。</summary>
    private static bool IsWide(SectionModel model)
    {
        double vertical = Math.Max(model.MaxLevelMm, model.GlLevelMm) - Math.Min(model.MinLevelMm, model.GlLevelMm);
        // The span includes GL, as in Render, and the 1.0 floor keeps a flat section from being
        // compared with zero. For example, a section 12000 mm long with 4000 mm of levels prints
        // landscape.
        return model.LengthMm >= Math.Max(vertical, 1.0);
    }

    // ------------------------------------------------------------------
    //  描画
    // ------------------------------------------------------------------

    private void OnPrintPage(object? sender, PrintPageEventArgs e)
    {
        e.HasMorePages = false; // 1 ページに収める

        var g = e.Graphics;
        if (g is null) return;

        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Heading and footer are drawn first because they return the top and bottom edges of the
        // frame.
        var area = e.MarginBounds;
        float top = DrawHeading(g, area);
        float bottom = DrawFooter(g, area);

        var frame = RectangleF.FromLTRB(area.Left, top, area.Right, bottom);
        using (var framePen = new Pen(Color.FromArgb(190, 195, 202), Unit))
            g.DrawRectangle(framePen, frame.X, frame.Y, frame.Width, frame.Height);

        frame.Inflate(-6 * Unit, -6 * Unit);
        // The mapping returned by Render is not needed here; if the inset frame is too small, only
        // the empty frame is printed.
        SectionDrawing.Render(g, _model, frame, Unit, FontFamily);
    }

    /// <summary>上部の見出しを描き、グラフ領域の上端を返す。</summary>
    private float DrawHeading(Graphics g, RectangleF area)
    {
        using var titleFont = new Font(FontFamily, 13F, FontStyle.Bold);
        using var subFont = new Font(FontFamily, 8.5F);
        using var subBrush = new SolidBrush(Color.FromArgb(90, 95, 102));

        string title = _projectName.Length > 0 ? _projectName + "　断面図" : "断面図";
        g.DrawString(title, titleFont, Brushes.Black, area.Left, area.Top);

        // The sub-line starts 2 units below the measured title height, and the returned top adds 8
        // more units below the sub-line.
        float y = area.Top + g.MeasureString(title, titleFont).Height + 2 * Unit;
        string sub =
            $"{_model.Origin}　切断線 L = {_model.LengthMm / 1000:0.000} m　" +
            $"部材 {_model.MemberCount} 件　（縦横とも同じ縮尺）";
        g.DrawString(sub, subFont, subBrush, area.Left, y);

        return y + g.MeasureString(sub, subFont).Height + 8 * Unit;
    }

    /// <summary>下部のフッターを描き、グラフ領域の下端を返す。</summary>
    private static float DrawFooter(Graphics g, RectangleF area)
    {
        using var font = new Font(FontFamily, 7.5F);
        using var brush = new SolidBrush(Color.FromArgb(120, 124, 130));
        using var fmt = new StringFormat { Alignment = StringAlignment.Far };

        float height = g.MeasureString("A", font).Height;
        float y = area.Bottom - height;
        g.DrawString("建築コンクリートヘルパー", font, brush, area.Left, y);

        // The far-aligned StringFormat places the output date against the right margin, on the
        // same row as the name at the left.
        g.DrawString(
            $"出力日 {DateTime.Now:yyyy/MM/dd}", font, brush,
            new RectangleF(area.Left, y, area.Width, height), fmt);

        // The graph's bottom edge is kept 6 units above the footer text.
        return y - 6 * Unit;
    }

    public void Dispose() => Document.Dispose();
}
