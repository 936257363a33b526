/*
 * Shows one PDF page with its members coloured by pour zone, next to a read-only table of
 * quantities per zone. The constructor renders the page once into a bitmap with a legend and shows
 * it in a zooming picture box. It fills the grid from QuantitySummary rows followed by their total
 * and puts both in a split container above the close button. The window owns the bitmap, and the
 * splitter is placed only on Load.
 */
using ConcreteHelper.App.Dialogs;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Printing;
using ConcreteHelper.App.Project;
using ConcreteHelper.App.Ui;

namespace ConcreteHelper.App.Views;

/// <summary>打設区画の表示。表示中のページを区画の色で塗り、その横に区画ごとの数量表を並べる。</summary>
public sealed class PourZoneViewWindow : DpiAwareForm
{
    private readonly Bitmap _page;

    public PourZoneViewWindow(ConcreteProject project, QuantityCalculator calculator, PdfDocumentSource doc, int page)
    {
        Text = $"打設区画の表示　{doc.DisplayName}　p.{page + 1}";
        Font = new Font("Yu Gothic UI", 9.5f);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = Dpi.Scale(new Size(1200, 700), this);
        MinimumSize = new Size(640, 400);
        AppIcon.Apply(this);

        // The page is rendered once, about 1600 px across, and scaled to the panel when painted.
        var size = doc.PageSizes[page];
        // Pixels per point are 1600 divided by the longer page side, capped at 4. An 842 × 595 pt
        // page gets about 1.90, so about 1600 px across. A 300 pt page would get 5.33, which is
        // cut to 4 (1200 px).
        _page = MeasureDrawing.Render(project, doc, page, Math.Min(4, 1600 / Math.Max(size.Width, size.Height)), true,
            DrawingColorBy.PourZone);
        var view = new PictureBox { Dock = DockStyle.Fill, Image = _page, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, RowHeadersVisible = false, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AllowUserToResizeRows = false, BackgroundColor = SystemColors.Window,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        };
        foreach (var (header, width, number) in new[]
        {
            ("打設区画", 90, false), ("打設日", 84, false), ("規格", 90, false), ("部材数", 56, true),
            ("正味 (m³)", 72, true), ("加減 (m³)", 72, true), ("計 (m³)", 72, true), ("発注 (m³)", 72, true),
        })
        {
            var column = new DataGridViewTextBoxColumn { HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (number) column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(column);
        }
        var rows = QuantitySummary.ByPourZone(project, calculator);
        foreach (var r in rows.Append(QuantitySummary.Total(rows)))
            grid.Rows.Add(r.Zone, r.Date, r.Grade, r.Count, $"{r.NetM3:#,0.00}", $"{r.AdjustmentM3:#,0.00}",
                $"{r.TotalM3:#,0.00}", $"{r.OrderM3:#,0.00}");
        // The total row is always appended, so even with no zones there is one row. With
        // AllowUserToAddRows off, the total is the last row, and it gets the bold font.
        grid.Rows[grid.Rows.Count - 1].DefaultCellStyle.Font = new Font(Font, FontStyle.Bold);

        var split = new SplitContainer { Dock = DockStyle.Fill };
        split.Panel1.Controls.Add(view);
        split.Panel2.Controls.Add(grid);
        var close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Width = 88 };
        Controls.Add(split);
        Controls.Add(DialogButtons.Row([], close));
        CancelButton = close;
        // The splitter is placed once the window has its size; the table keeps the width of its columns.
        Load += (_, _) =>
        {
            // The column widths add up to 608, so about 630 scaled pixels are left for the table.
            // At 96 DPI and the initial width of 1200, the page gets about 570.
            split.SplitterDistance = split.Width - Dpi.Scale(630, this);
            grid.ClearSelection();
        };
    }

    protected override void Dispose(bool disposing)
    {
        // The picture box does not dispose its Image, so the rendered page is released here with
        // the window.
        if (disposing) _page.Dispose();
        base.Dispose(disposing);
    }
}
