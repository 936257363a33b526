using System.Drawing.Drawing2D;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Printing;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Ui;

/// <summary>
/// 計測図: PDF のページに、拾った部材を部位種別（または打設区画）の色で重ねた絵。
/// 印刷・プレビュー・PDF 書き出しと打設区画の表示が同じ描画を使う。
/// </summary>
public static class MeasureDrawing
{
    private const string FontFamily = "Yu Gothic UI";

    /// <summary>ページを scale（PDF 1 pt あたりの画素数）で描き、部材と凡例を重ねる。</summary>
    public static Bitmap Render(ConcreteProject project, PdfDocumentSource doc, int pageIndex, double scale, bool legend, DrawingColorBy colorBy)
    {
        var bmp = doc.RenderPage(pageIndex, scale);
        using var g = Graphics.FromImage(bmp);
        var shown = DrawMembers(g, project, doc, pageIndex, (float)scale, colorBy);
        if (legend) DrawLegend(g, shown, TextUnit(doc, pageIndex, (float)scale), bmp.Width);
        return bmp;
    }

    /// <summary>
    /// Draws the page's visible members at scale pixels per PDF point (origin at the page's top-left)
    /// and returns the legend entries of the members drawn, in legend order.
    /// </summary>
    public static List<(string Name, Color Color)> DrawMembers(Graphics g, ConcreteProject project,
        PdfDocumentSource doc, int pageIndex, float scale, DrawingColorBy colorBy)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var calibration = project.TryGetCalibration(doc, pageIndex);
        // Voids come after the concrete members so that they paint over them as openings.
        var members = project.MembersOn(doc, pageIndex).Where(m => m.Visible).OrderBy(m => m.IsVoid).ToList();
        var legend = new List<(string Name, Color Color, int Order)>();
        float unit = TextUnit(doc, pageIndex, scale);
        using var font = new Font(FontFamily, 7f * unit, GraphicsUnit.Pixel);
        var labels = new List<(string Text, PointF Centre, Color Color)>();
        foreach (var member in members)
        {
            var outline = MemberGeometry.OutlinePdf(member, calibration);
            if (outline.Count < 2) continue;
            var points = outline.Select(p => new PointF(p.X * scale, p.Y * scale)).ToArray();
            var style = member.IsVoid ? (Name: "開口", Color: Color.FromArgb(110, 114, 120), Order: 0) : StyleOf(project, member, colorBy);
            if (!member.IsVoid && !legend.Any(e => e.Name == style.Name)) legend.Add(style);
            using var fill = new SolidBrush(member.IsVoid ? Color.FromArgb(200, Color.White) : Color.FromArgb(80, style.Color));
            using var pen = new Pen(style.Color, unit);
            if (member.IsVoid) pen.DashStyle = DashStyle.Dash;
            if (points.Length >= 3) g.FillPolygon(fill, points);
            if (points.Length >= 3) g.DrawPolygon(pen, points); else g.DrawLine(pen, points[0], points[1]);
            labels.Add((member.Name, new PointF((points.Min(p => p.X) + points.Max(p => p.X)) / 2,
                (points.Min(p => p.Y) + points.Max(p => p.Y)) / 2), style.Color));
        }
        // Names go on top of every fill, so that an opening does not hide the name of its slab.
        foreach (var (text, centre, color) in labels.Where(l => l.Text.Length > 0))
        {
            var size = g.MeasureString(text, font);
            using var brush = new SolidBrush(Color.FromArgb(color.R * 6 / 10, color.G * 6 / 10, color.B * 6 / 10));
            g.DrawString(text, font, brush, centre.X - size.Width / 2, centre.Y - size.Height / 2);
        }
        return legend.OrderBy(e => e.Order).Select(e => (e.Name, e.Color)).ToList();
    }

    /// <summary>
    /// Pixels per point of text and line width: pages larger than A4 get larger ones, so that they keep their size
    /// when the page is printed shrunk to the paper (an A1 sheet, 2384 pt across, gets 2.8 times).
    /// </summary>
    private static float TextUnit(PdfDocumentSource doc, int pageIndex, float scale)
    {
        var size = doc.PageSizes[pageIndex];
        return scale * Math.Max(1f, Math.Max(size.Width, size.Height) / 842f);
    }

    /// <summary>The legend name, colour and order of a concrete member: its kind, or its pour zone.</summary>
    private static (string Name, Color Color, int Order) StyleOf(ConcreteProject project, Member member, DrawingColorBy colorBy)
    {
        if (colorBy == DrawingColorBy.PourZone)
            return project.PourZoneOf(member) is { } zone ? (zone.Name, zone.Color, zone.Order) : ("（区画なし）", Color.Gray, int.MaxValue);
        return project.FindKind(member.KindId) is { } kind ? (kind.Name, kind.Color, kind.Priority) : ("（種別なし）", Color.Gray, int.MaxValue);
    }

    /// <summary>凡例を右上に描く。</summary>
    private static void DrawLegend(Graphics g, List<(string Name, Color Color)> entries, float scale, int width)
    {
        if (entries.Count == 0) return;
        using var font = new Font(FontFamily, 9f * scale, GraphicsUnit.Pixel);
        float line = font.GetHeight(g) * 1.3f, pad = 6 * scale, swatch = font.GetHeight(g) * 0.8f;
        float textWidth = entries.Max(e => g.MeasureString(e.Name, font).Width);
        var box = new RectangleF(width - 12 * scale - (pad * 3 + swatch + textWidth), 12 * scale,
            pad * 3 + swatch + textWidth, pad * 2 + line * entries.Count);
        g.FillRectangle(Brushes.White, box);
        using (var border = new Pen(Color.FromArgb(120, 124, 130), scale)) g.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
        for (int i = 0; i < entries.Count; i++)
        {
            float y = box.Y + pad + line * i;
            using var brush = new SolidBrush(Color.FromArgb(160, entries[i].Color));
            g.FillRectangle(brush, box.X + pad, y + (line - swatch) / 2, swatch, swatch);
            g.DrawString(entries[i].Name, font, Brushes.Black, box.X + pad * 2 + swatch, y + (line - font.GetHeight(g)) / 2);
        }
    }
}
