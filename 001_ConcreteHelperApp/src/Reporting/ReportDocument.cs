using System.Drawing.Printing;

namespace ConcreteHelper.App.Reporting;

/// <summary>
/// 帳票の印刷元。表紙（任意）と帳票を A4 に組む。帳票はそれぞれ新しいページから始め、向きは帳票ごと。
/// 表はページをまたぐと列名（と RepeatRowCount 行）を繰り返す。各ページの下に物件名とページ番号を入れる。
/// 体験版ではプレビューは制限せず、プリンターへの印刷だけを止める。
/// </summary>
public sealed class ReportDocument : PrintDocument
{
    private const string FontName = "Yu Gothic UI";
    /// <summary>Padding inside a table cell, in 1/100 inch (the page unit).</summary>
    private const float Pad = 3;

    private readonly CoverInfo? _cover;
    private readonly IReadOnlyList<IReportPart> _parts;
    private readonly ILicenseService _license;
    private readonly string _projectName;
    private readonly Dictionary<(float Size, FontStyle Style, bool Mono), Font> _fonts = [];
    /// <summary>Where printing has got to: the part (-1 = the cover), the row or item in it, the page.</summary>
    private int _part, _row, _page;

    /// <summary>Per printed page: whether it is a landscape page drawn turned onto portrait paper.</summary>
    internal List<bool> TurnedPages { get; } = [];

    public ReportDocument(CoverInfo? cover, IReadOnlyList<IReportPart> parts, ILicenseService license, string projectName)
    {
        _cover = cover;
        _parts = parts;
        _license = license;
        _projectName = projectName;
        DocumentName = projectName;
        OriginAtMargins = false;
        DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169) { RawKind = (int)PaperKind.A4 };
        DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
    }

    protected override void OnBeginPrint(PrintEventArgs e)
    {
        base.OnBeginPrint(e);
        // The same document can be previewed and then printed, so every run starts from the top.
        _part = _cover is null ? 0 : -1;
        _row = _page = 0;
        TurnedPages.Clear();
        // Preview is always allowed. Real printing needs the licence. (Mono reports every run as
        // PrintToPrinter, so the controller is asked too.)
        if (e.PrintAction == PrintAction.PrintToPreview || PrintController?.IsPreview == true || _license.CanPrint) return;
        e.Cancel = true;
        MessageBox.Show(
            "体験版では印刷できません。" + Environment.NewLine +
            "プレビューでの確認は、体験版でも制限なくお使いいただけます。",
            "印刷", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
    {
        base.OnQueryPageSettings(e);
        e.PageSettings.Landscape = _part >= 0 && _part < _parts.Count && _parts[_part].Landscape;
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        base.OnPrintPage(e);
        var g = e.Graphics;
        if (g is null) return;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        _page++;
        // Mono's preview draws every page on portrait paper: a landscape page is turned onto it, as
        // a printer does, and PdfReportWriter turns it back.
        var paper = g.VisibleClipBounds;
        bool turn = e.PageSettings.Landscape && paper.Width < paper.Height;
        if (turn)
        {
            g.TranslateTransform(0, paper.Height);
            g.RotateTransform(-90);
        }
        TurnedPages.Add(turn);
        RectangleF area = e.MarginBounds;
        area.Height = Footer(g, area) - area.Top;
        if (_part < 0)
        {
            Cover(g, area, _cover!);
            _part = 0;
        }
        else if (_part < _parts.Count)
        {
            // A part that is neither kind has nothing to print and is passed over.
            bool done = _parts[_part] switch
            {
                ReportSection s => Table(g, area, s),
                FlowSection f => Flow(g, area, f),
                _ => true,
            };
            if (done) (_part, _row) = (_part + 1, 0);
        }
        e.HasMorePages = _part < _parts.Count;
    }

    private Font FontOf(float size, bool bold = false, bool mono = false)
    {
        var key = (size, bold ? FontStyle.Bold : FontStyle.Regular, mono);
        if (!_fonts.TryGetValue(key, out var font))
            _fonts[key] = font = mono ? new Font(FontFamily.GenericMonospace, size, key.Item2) : new Font(FontName, size, key.Item2);
        return font;
    }

    /// <summary>Draws the project name and page number at the bottom; returns the top of the footer.</summary>
    private float Footer(Graphics g, RectangleF area)
    {
        var font = FontOf(7.5f);
        float h = font.GetHeight(g);
        float y = area.Bottom - h;
        g.DrawString(_projectName, font, Brushes.DimGray, area.Left, y);
        using var far = new StringFormat { Alignment = StringAlignment.Far };
        g.DrawString($"{_page} ページ", font, Brushes.DimGray, new RectangleF(area.Left, y, area.Width, h), far);
        g.DrawLine(Pens.Silver, area.Left, y - 3, area.Right, y - 3);
        return y - 8;
    }

    private void Cover(Graphics g, RectangleF area, CoverInfo cover)
    {
        using var center = new StringFormat { Alignment = StringAlignment.Center };
        float y = area.Top + area.Height * 0.22f;
        var title = FontOf(24f, bold: true);
        g.DrawString(cover.Title, title, Brushes.Black, new RectangleF(area.Left, y, area.Width, 60), center);
        y += title.GetHeight(g) + 60;
        var lines = new (string Label, string Value)[]
        {
            ("物件名", cover.ProjectName), ("工事場所", cover.Site), ("作成者", cover.Author), ("作成日", cover.Date),
            ("コンクリート 合計", $"{cover.TotalM3:0.000} m³"), ("型枠 合計", $"{cover.TotalM2:0.00} m²"), ("備考", cover.Memo),
        };
        Font font = FontOf(11f), bold = FontOf(11f, bold: true);
        float left = area.Left + area.Width * 0.15f, width = area.Width * 0.7f, label = 200;
        foreach (var (name, value) in lines.Where(l => l.Value.Length > 0))
        {
            float h = Math.Max(bold.GetHeight(g), g.MeasureString(value, font, (int)(width - label)).Height);
            g.DrawString(name, bold, Brushes.Black, left, y);
            g.DrawString(value, font, Brushes.Black, new RectangleF(left + label, y, width - label, h));
            y += h + 8;
            g.DrawLine(Pens.Silver, left, y - 4, left + width, y - 4);
        }
    }

    /// <summary>Draws the part's title (with "（続き）" on later pages); returns the y below it.</summary>
    private float Title(Graphics g, RectangleF area, string title)
    {
        var font = FontOf(12f, bold: true);
        g.DrawString(_row > 0 ? title + "（続き）" : title, font, Brushes.Black, area.Left, area.Top);
        return area.Top + font.GetHeight(g) + 8;
    }

    /// <summary>Prints the section's rows from <see cref="_row"/> on; true when all are printed.</summary>
    private bool Table(Graphics g, RectangleF area, ReportSection s)
    {
        float y = Title(g, area, s.Title);
        float size = s.SmallFont ? 6.5f : 8.5f;
        var header = s.Columns.Select(c => c.Header).ToArray();
        y += Row(g, area, y, s.Columns, header, "", FontOf(size, bold: true), shade: true, indent: 0, draw: true);
        if (_row > 0)
            for (int i = 0; i < Math.Min(s.RepeatRowCount, _row); i++) y += TableRow(s.Rows[i], draw: true);
        for (bool first = true; _row < s.Rows.Count; _row++, first = false)
        {
            // A row taller than a whole page is printed (clipped) rather than stopping the document.
            if (!first && y + TableRow(s.Rows[_row], draw: false) > area.Bottom) return false;
            y += TableRow(s.Rows[_row], draw: true);
        }
        return true;

        float TableRow(ReportRow r, bool draw) => Row(g, area, y, s.Columns, r.Cells, r.Text,
            FontOf(r.Small ? size - 1.5f : size, r.Bold), r.Shade, r.Indent, draw);
    }

    /// <summary>Prints the flow's items from <see cref="_row"/> on; true when all are printed.</summary>
    private bool Flow(Graphics g, RectangleF area, FlowSection f)
    {
        float y = Title(g, area, f.Title);
        for (bool first = true; _row < f.Items.Count; _row++, first = false)
        {
            // An item and the KeepWithNext items after it go on one page, unless they fill a page alone.
            float block = 0;
            for (int i = _row; i <= Math.Min(_row + f.Items[_row].KeepWithNext, f.Items.Count - 1); i++)
                block += Item(f.Items[i], y, draw: false);
            if (!first && y + block > area.Bottom) return false;
            y += Item(f.Items[_row], y, draw: true);
        }
        return true;

        float Item(FlowItem item, float top, bool draw)
        {
            var font = FontOf(item.Small ? 7.5f : 9f, item.Bold || item.Kind == FlowItemKind.TableHeader, item.Mono);
            switch (item.Kind)
            {
                case FlowItemKind.Rule:
                    if (draw) g.DrawLine(Pens.Gray, area.Left, top + item.Height / 2f, area.Right, top + item.Height / 2f);
                    return item.Height;
                case FlowItemKind.Custom:
                    if (draw) item.Draw?.Invoke(g, new RectangleF(area.Left, top, area.Width, item.Height));
                    return item.Height;
                case FlowItemKind.Spacer:
                    return item.Height;
                default:
                    bool cells = item.Kind != FlowItemKind.Text && item.Columns is not null;
                    return Math.Max(item.Height, Row(g, area, top, cells ? item.Columns : null, cells ? item.Cells : null,
                        item.Text, font, item.Shade || item.Kind == FlowItemKind.TableHeader, item.Indent, draw));
            }
        }
    }

    /// <summary>
    /// Measures, and when <paramref name="draw"/> draws, one row at <paramref name="y"/>: cells in the
    /// columns (weights, alignment, wrapping), or the text across the whole width. Returns its height.
    /// </summary>
    private static float Row(Graphics g, RectangleF area, float y, ReportColumn[]? columns, string[]? cells, string text,
        Font font, bool shade, int indent, bool draw)
    {
        columns = cells is null ? null : columns;
        var widths = columns is null ? [area.Width]
            : columns.Select(c => area.Width * c.Weight / columns.Sum(k => k.Weight)).ToArray();
        var texts = columns is null ? [text] : columns.Select((_, i) => i < cells!.Length ? cells[i] ?? "" : "").ToArray();
        var formats = widths.Select((_, i) => new StringFormat
        {
            Alignment = columns?[i].Right == true ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = StringAlignment.Center,
            FormatFlags = columns is null || columns[i].Wrap ? 0 : StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter,
        }).ToArray();
        float inset = indent * 12;
        float h = font.GetHeight(g);
        for (int i = 0; i < texts.Length; i++)
            h = Math.Max(h, g.MeasureString(texts[i], font, (int)Math.Max(1, widths[i] - 2 * Pad - (i == 0 ? inset : 0)), formats[i]).Height);
        h += 2 * Pad;
        if (draw)
        {
            if (shade) g.FillRectangle(Brushes.Gainsboro, area.Left, y, area.Width, h);
            float x = area.Left;
            for (int i = 0; i < texts.Length; i++)
            {
                float left = x + Pad + (i == 0 ? inset : 0);
                g.DrawString(texts[i], font, Brushes.Black, new RectangleF(left, y + Pad, x + widths[i] - Pad - left, h - 2 * Pad), formats[i]);
                if (columns is not null && i > 0) g.DrawLine(Pens.Silver, x, y, x, y + h);
                x += widths[i];
            }
            if (columns is not null) g.DrawLine(Pens.Silver, area.Left, y + h, area.Right, y + h);
        }
        foreach (var f in formats) f.Dispose();
        return h;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            foreach (var font in _fonts.Values) font.Dispose();
        _fonts.Clear();
        base.Dispose(disposing);
    }
}
