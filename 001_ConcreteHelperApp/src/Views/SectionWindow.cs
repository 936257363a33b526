/*
 * Shows a section model in a double-buffered panel and describes the box under the cursor in a
 * bottom label. Each paint calls SectionDrawing.Render and keeps the plot it returns. Mouse moves
 * hit-test boxes against that plot, so hovering does nothing until the first paint. A change of
 * hovered box updates the label and repaints with the highlight. Preview is always open, while
 * printing from this window or from the preview goes through the licence check. Each run uses a
 * new SectionPrinter, disposed afterwards.
 */
using ConcreteHelper.App.Dialogs;
using ConcreteHelper.App.Printing;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Views;

/// <summary>断面プレビュー。切断線で切った部材を高さ方向に並べて見せ、カーソルの下の部材を説明する。</summary>
public sealed class SectionWindow : DpiAwareForm
{
    private const string FontFamily = "Yu Gothic UI";
    private readonly SectionModel _model;
    private readonly string _projectName;
    private readonly ILicenseService _license;
    private readonly Canvas _view = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    private readonly Label _info = new()
    {
        Dock = DockStyle.Bottom, AutoSize = false, Height = 26, TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(8, 0, 8, 0), ForeColor = SystemColors.GrayText,
    };
    private SectionPlot? _plot;
    private SectionBox? _hover;

    public SectionWindow(SectionModel model, string projectName, ILicenseService license)
    {
        _model = model;
        _projectName = projectName;
        _license = license;

        Text = "断面プレビュー　" + model.Origin;
        Font = new Font(FontFamily, 9.5f);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = Dpi.Scale(new Size(900, 520), this);
        MinimumSize = new Size(480, 320);
        AppIcon.Apply(this);
        _info.Text = Hint;

        // The drawing scale is the device DPI over 96, e.g. 1.5 at 144 DPI.
        _view.Paint += (_, e) => _plot = SectionDrawing.Render(e.Graphics, _model, _view.ClientRectangle,
            e.Graphics.DpiX / 96f, FontFamily, _hover);
        // Where boxes overlap, the last matching box in Boxes is taken.
        _view.MouseMove += (_, e) => SetHover(_plot == null ? null
            : _model.Boxes.LastOrDefault(b => _plot.RectOf(b).Contains(e.Location)));
        _view.MouseLeave += (_, _) => SetHover(null);

        var preview = new Button { Text = "印刷プレビュー", Width = 120 };
        preview.Click += (_, _) => Preview();
        var print = new Button { Text = "印刷...", Width = 88 };
        print.Click += (_, _) => Print();
        var close = new Button { Text = "閉じる", Width = 88 };
        close.Click += (_, _) => Close();
        Controls.Add(_view);
        Controls.Add(_info);
        Controls.Add(DialogButtons.Row([preview, print], close));
        CancelButton = close;
    }

    private string Hint => $"切断線 L = {_model.LengthMm / 1000:0.000} m　部材 {_model.MemberCount} 件　（部材にカーソルを合わせると詳細を表示します）";

    private void SetHover(SectionBox? box)
    {
        // Moves within the same box return here, so the panel is not repainted on every mouse
        // move.
        if (ReferenceEquals(box, _hover)) return;
        _hover = box;
        _info.Text = box?.Describe() ?? Hint;
        _view.Invalidate();
    }

    /// <summary>
    /// Without the licence, the purchase offer is started and false is returned, so the caller
    /// stops.
    /// </summary>
    private bool CanPrintOrOffer()
    {
        if (_license.CanPrint) return true;
        LicenseUi.OfferPurchaseAsync(this, _license, "断面図の印刷",
            "切断線で切った部材の断面図をプリンターへ印刷する機能です。"
            + Environment.NewLine + "プレビューでの確認は、体験版でも制限なくお使いいただけます。");
        return false;
    }

    private SectionPrinter NewPrinter() => new(_model, _projectName, _projectName + " 断面図", _license);

    private void Preview()
    {
        using var printer = NewPrinter();
        using var dialog = new PrintPreviewDialog { Document = printer.Document, Size = Dpi.Scale(new Size(1000, 750), this) };
        // The preview's own print button is given the same check.
        PreviewPrintButton.Attach(dialog, printer.Document, CanPrintOrOffer);
        dialog.ShowDialog(this);
    }

    private void Print()
    {
        // This is checked before the print dialog, so an unlicensed user is not asked to choose a
        // printer first.
        if (!CanPrintOrOffer()) return;
        using var printer = NewPrinter();
        using var dialog = new PrintDialog { Document = printer.Document, UseEXDialog = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            printer.Document.Print();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "印刷できません: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Double-buffered, so the hover redraw does not flicker.</summary>
    private sealed class Canvas : Panel
    {
        public Canvas()
        {
            DoubleBuffered = true;
            // The plot depends on the client rectangle, so a resize repaints the whole panel.
            ResizeRedraw = true;
        }
    }
}
