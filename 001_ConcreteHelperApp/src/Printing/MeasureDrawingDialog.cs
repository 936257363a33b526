/*
 * Lets the user preview, print or export to PDF drawing pages with the picked-up members overlaid.
 * The three radio buttons choose a DrawingRange, and Pages hands it, with the project, current
 * source and page, to DrawingPrinter.SelectPages. Pages recomputes the list on every access, so
 * the count label, the printer and the export each get a fresh list. Preview and Print build a
 * DrawingPrinter over that list, while ExportPdf renders each page itself with
 * MeasureDrawing.Render into a PdfPageExport. Printing is gated by CanPrint and export by
 * CanExport; opening the preview is not gated.
 */
using System.Drawing;
using System.Windows.Forms;
using ConcreteHelper.App.Dialogs;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;
using ConcreteHelper.App.Ui;

namespace ConcreteHelper.App.Printing;

/// <summary>
/// 拾った部材を重ねた計測図を印刷する画面。
/// </summary>
public sealed class MeasureDrawingDialog : DpiAwareForm
{
    private readonly ConcreteProject _project;
    /// <summary>
    /// Null means no drawing is open; the constructor then disables both options that depend on the
    /// current drawing.
    /// </summary>
    private readonly PdfDocumentSource? _current;
    /// <summary>
    /// Page index into _current, passed straight through to SelectPages without a range check here.
    /// </summary>
    private readonly int _currentPage;
    private readonly ILicenseService _license;

    private readonly RadioButton _thisPage = new()
    {
        Text = "表示中のページ", AutoSize = true, Checked = true,
        Margin = new Padding(0, 4, 0, 0)
    };
    private readonly RadioButton _withMembers = new()
    {
        Text = "部材を拾ったページ（全図面）", AutoSize = true,
        Margin = new Padding(0, 4, 0, 0)
    };
    private readonly RadioButton _thisDrawing = new()
    {
        Text = "表示中の図面の全ページ", AutoSize = true,
        Margin = new Padding(0, 4, 0, 0)
    };
    private readonly CheckBox _legend = new()
    {
        Text = "凡例（部位種別の色）を入れる", AutoSize = true, Checked = true,
        Margin = new Padding(0, 10, 0, 0)
    };
    /// <summary>
    /// Shows how many pages the chosen range yields, rewritten by UpdateCount.
    /// </summary>
    private readonly Label _count = new()
    {
        AutoSize = true, ForeColor = SystemColors.GrayText,
        Margin = new Padding(0, 10, 0, 0)
    };

    /// <summary>
    /// Kept as a field so OnLoad can read the button row's preferred width.
    /// </summary>
    private readonly Control _buttons;

    public MeasureDrawingDialog(ConcreteProject project, PdfDocumentSource? current, int currentPage,
        ILicenseService license)
    {
        _project = project;
        _current = current;
        _currentPage = currentPage;
        _license = license;

        Text = "計測図の印刷・書き出し";
        Font = new Font("Yu Gothic UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        var list = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 6),
        };
        int row = 0;
        void Place(Control control) => list.Controls.Add(control, 0, row++);
        Place(new Label
        {
            Text = "図面に拾った部材を重ねて印刷します。", AutoSize = true,
            Margin = new Padding(0, 0, 0, 4)
        });
        Place(_thisPage);
        Place(_withMembers);
        Place(_thisDrawing);
        Place(_legend);
        Place(_count);

        // CheckedChanged fires on the button being cleared as well as the one being set, so one
        // switch runs UpdateCount twice.
        foreach (var radio in new[] { _thisPage, _withMembers, _thisDrawing })
            radio.CheckedChanged += (_, _) => UpdateCount();
        // Without an open drawing only the all-drawings range can work; checking it clears
        // _thisPage through radio grouping.
        _thisPage.Enabled = current != null;
        _thisDrawing.Enabled = current != null;
        if (current == null) _withMembers.Checked = true;

        var preview = new Button { Text = "プレビュー", Width = 100 };
        preview.Click += (_, _) => Preview();
        var print = new Button { Text = "印刷...", Width = 88 };
        print.Click += (_, _) => Print();
        var pdf = new Button { Text = "PDF...", Width = 88 };
        pdf.Click += (_, _) => ExportPdf();
        var close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Width = 88 };
        _buttons = DialogButtons.Row([preview, print, pdf], [close]);
        Controls.Add(list);
        Controls.Add(_buttons);
        CancelButton = close;
        // Needed when a drawing is open, because then no CheckedChanged has fired yet and the
        // label would stay empty.
        UpdateCount();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // 印刷/PDF/プレビュー を全部見せる幅まで右へ広げる。高さは広げない。
        int width = _buttons.PreferredSize.Width + (Width - ClientSize.Width);
        // Only raises the minimum width, keeping the current minimum height, so the auto-sized
        // form can grow but not shrink below the buttons.
        if (Width < width) MinimumSize = new Size(width, MinimumSize.Height);
    }

    /// <summary>
    /// The other two are tested first, so the current page is the fallback when neither is checked.
    /// </summary>
    private DrawingRange Range =>
        _withMembers.Checked ? DrawingRange.PagesWithMembers
        : _thisDrawing.Checked ? DrawingRange.CurrentDrawing
        : DrawingRange.CurrentPage;

    private List<(PdfDocumentSource Source, int Page)> Pages =>
        DrawingPrinter.SelectPages(_project, _current, _currentPage, Range);

    private void UpdateCount() => _count.Text = $"{Pages.Count} ページを出します。";

    /// <summary>印刷・書き出し用の下ごしらえ。ページが無ければ案内して null を返す。</summary>
    private DrawingPrinter? BuildPrinter()
    {
        var pages = Pages;
        if (pages.Count == 0)
        {
            MessageBox.Show(this, "出せるページがありません。", Text, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return null;
        }
        // The caller owns the returned printer and disposes it; members are coloured by kind and
        // the job title is the project name plus a fixed suffix.
        return new DrawingPrinter(_project, pages, _legend.Checked, _project.DisplayName + " 計測図",
            license: _license, colorBy: DrawingColorBy.Kind);
    }

    private void Preview()
    {
        // A null printer is allowed in using; disposal is simply skipped.
        using var printer = BuildPrinter();
        if (printer == null) return;
        // Only the toolbar's print button is license-checked, through CanPrintOrOffer, so
        // previewing stays free.
        using var dialog = new PrintPreviewDialog { Document = printer.Document };
        try
        {
            // 埋め込み UserControl の「印刷」ボタンは規定のプリンターへ直接送ってしまう。
            // ダイアログのツールバーにある印刷ボタンを、プリンター名簿付きの印刷へ差し替える。
            PreviewPrintButton.Attach(dialog, printer.Document, CanPrintOrOffer);
            // 持ち主の画面と同じ位置・大きさで開く。持ち主が無ければ既定の大きさで開く。
            var owner = Owner;
            // RestoreBounds gives the owner's normal-window rectangle when it is minimized or
            // maximized; with no owner the preview opens at this dialog's location at 1000×750
            // scaled for DPI.
            var target = owner == null
                ? new Rectangle(Location, Dpi.Scale(new Size(1000, 750), this))
                : owner.WindowState == FormWindowState.Normal ? owner.Bounds : owner.RestoreBounds;
            bool maximized = owner?.WindowState == FormWindowState.Maximized;
            // Bounds are applied when the preview loads, with a manual start position so the given
            // rectangle is used as is.
            dialog.Load += (_, _) =>
            {
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.Bounds = target;
                // 持ち主が最大化していた場合はプレビューも最大化で開く。
                if (maximized) dialog.WindowState = FormWindowState.Maximized;
            };
            // The finally resets the cursor even if showing the preview throws.
            Cursor = Cursors.WaitCursor;
            dialog.ShowDialog(owner ?? (IWin32Window)this);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// The purchase offer is started but not awaited, so the caller aborts at once with false.
    /// </summary>
    private bool CanPrintOrOffer()
    {
        if (_license.CanPrint) return true;
        LicenseUi.OfferPurchaseAsync(this, _license, "計測図の印刷",
            "拾った部材を重ねた図面をプリンターへ印刷する機能です。"
            + Environment.NewLine + "プレビューでの確認は、体験版でも制限なくお使いいただけます。");
        return false;
    }

    private void Print()
    {
        // Checked before BuildPrinter so no pages are prepared when printing is not allowed.
        if (!CanPrintOrOffer()) return;
        using var printer = BuildPrinter();
        if (printer == null) return;
        using var dialog = new PrintDialog { Document = printer.Document, UseEXDialog = true };
        // The chosen printer lands in the document's settings through the dialog; cancelling
        // leaves without printing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            printer.Document.Print();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "印刷できません: " + ex.Message, Text, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void ExportPdf()
    {
        // Export has its own license flag, separate from printing.
        if (!_license.CanExport)
        {
            LicenseUi.OfferPurchaseAsync(this, _license, "計測図の PDF 書き出し",
                "拾った部材を重ねた図面を、そのまま PDF にする機能です。");
            return;
        }
        // Repeats BuildPrinter's empty check, because export renders pages itself instead of using
        // a DrawingPrinter.
        var pages = Pages;
        if (pages.Count == 0)
        {
            MessageBox.Show(this, "出せるページがありません。", Text, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        using var save = new SaveFileDialog
        {
            Title = "計測図を PDF へ書き出し",
            Filter = "PDF ファイル (*.pdf)|*.pdf", DefaultExt = "pdf",
            FileName = _project.DisplayName + "_計測図.pdf"
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            // ページを 1 枚ずつ画像にして PDF へ足していく。
            using var doc = new PdfPageExport();
            foreach (var (source, page) in pages)
            {
                // The original page size is passed with the bitmap so the PDF page keeps its
                // dimensions whatever the raster resolution.
                var size = source.PageSizes[page];
                // A scale of 200/72 (about 2.78) maps 72-per-inch PDF points to 200 per inch, so a
                // 595×842 page gives roughly 1653×2339 pixels.
                using var bitmap = MeasureDrawing.Render(_project, source, page,
                    200.0 / 72.0, _legend.Checked, DrawingColorBy.Kind);
                doc.AddPage(bitmap, size);
            }
            // Save reports failure as false; throwing routes it to the same warning as other
            // export errors.
            if (!doc.Save(save.FileName))
                throw new IOException("PDF を保存できませんでした。");
            MessageBox.Show(this, "計測図を PDF へ書き出しました。" + Environment.NewLine + save.FileName,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "書き出せません: " + ex.Message, Text, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }
}
