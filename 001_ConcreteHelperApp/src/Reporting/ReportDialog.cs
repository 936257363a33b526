/*
 * Shows a dialog where the user ticks report kinds, sorted into four group boxes, plus a cover
 * option, and then previews, prints or exports them as PDF, Excel or CSV. The constructor makes
 * each checkbox once and disables any kind whose report cannot be built from the project. The
 * `_reports` list of kind and checkbox pairs is the state every action reads. Preview, print and
 * PDF go through BuildDocument, which wraps BuildParts, so an empty selection stops each of them
 * with one message. Excel calls BuildParts directly, and CSV reads the ticked kinds itself because
 * the cover has no table form. Print and each export check the license first and offer a purchase
 * instead of going on.
 */
using System.Text;
using ConcreteHelper.App.Dialogs;
using ConcreteHelper.App.Printing;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Reporting;

/// <summary>帳票を選び、プレビューして印刷するダイアログ。</summary>
public sealed class ReportDialog : DpiAwareForm
{
    /// <summary>
    /// Kept as a field so OnLoad can measure its preferred width once the form has been laid out.
    /// </summary>
    private readonly Control _buttons;
    private readonly CheckBox _cover = new()
    {
        Text = "表紙（物件情報と合計）",
        AutoSize = true,
        Margin = new Padding(0, 4, 0, 0),
    };
    /// <summary>
    /// Filled in ConcreteReports.All order, and that order decides the order of parts in every
    /// built document.
    /// </summary>
    private readonly List<(ReportKind Kind, CheckBox Box)> _reports = [];
    private readonly ConcreteProject _project;
    private readonly QuantityCalculator _calculator;
    private readonly ILicenseService _license;

    public ReportDialog(ConcreteProject project, QuantityCalculator calculator, ILicenseService license)
    {
        _project = project;
        _calculator = calculator;
        _license = license;
        Text = "帳票の印刷・書き出し";
        Font = new Font("Yu Gothic UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        // 窓の大きさは中身に合わせて決める
        AutoSize = true;
        // GrowAndShrink lets the form shrink as well as grow to fit the layout, so its size comes
        // from the controls; OnLoad only raises the minimum width.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        AppIcon.Apply(this);

        var layout = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 10, 14, 6),
        };
        // Both columns size to their widest group box instead of sharing the width equally.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var intro = new Label
        {
            Text = "出力する帳票を選んでください。",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
        };
        layout.Controls.Add(intro, 0, 0);
        layout.SetColumnSpan(intro, 2);

        // 分類ごとに囲みをつける
        var boxes = new Dictionary<ConcreteReports.ReportGroup, TableLayoutPanel>();
        // Common and Concrete go in the left column and Formwork and Rebar in the right, on rows 1
        // and 2; row 0 holds the intro and row 3 the note.
        var groups = new (ConcreteReports.ReportGroup Group, int Column, int Row)[]
        {
            (ConcreteReports.ReportGroup.Common, 0, 1),
            (ConcreteReports.ReportGroup.Concrete, 0, 2),
            (ConcreteReports.ReportGroup.Formwork, 1, 1),
            (ConcreteReports.ReportGroup.Rebar, 1, 2),
        };
        foreach (var (group, column, row) in groups)
        {
            var inner = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 6, 14, 8),
            };
            var box = new GroupBox
            {
                Text = ConcreteReports.GroupName(group),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                // 左列の囲みは右側に余白を取る
                Margin = new Padding(0, 0, column == 0 ? 14 : 0, 10),
            };
            box.Controls.Add(inner);
            // The list is placed, not docked: Mono sizes an auto-sized box from a filling child's
            // bounds and would grow it on every layout.
            box.Layout += (_, _) => inner.Location = box.DisplayRectangle.Location;
            // Add looks up its target here, so every group that GroupOf returns must appear in the
            // groups table, or the lookup throws KeyNotFoundException.
            boxes[group] = inner;
            layout.Controls.Add(box, column, row);
        }

        void Add(ConcreteReports.ReportGroup group, Control control)
        {
            var target = boxes[group];
            // RowCount++ puts the control on the next free row and grows the panel; for example,
            // the cover lands on row 0 of Common and the first Common report on row 1.
            target.Controls.Add(control, 0, target.RowCount++);
        }

        // Added before the loop so the cover stays first in the Common box.
        Add(ConcreteReports.ReportGroup.Common, _cover);
        foreach (var kind in ConcreteReports.All)
        {
            var box = new CheckBox
            {
                Text = QuantityExport.Title(kind),
                Checked = ConcreteReports.DefaultChecked(kind),
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0),
            };
            // データが無くて作れない帳票は選べないようにする
            if (ConcreteReports.Build(kind, project, calculator) is null)
            {
                // Build is only used here as a test; unchecking overrides DefaultChecked, so a
                // disabled box is never in the selection, and BuildParts builds the report again
                // when it is needed.
                box.Checked = false;
                box.Enabled = false;
                box.Text += "（データがありません）";
            }
            _reports.Add((kind, box));
            Add(ConcreteReports.GroupOf(kind), box);
        }

        var note = new Label
        {
            Text = $"列の多い帳票は横向きで印刷します。{Environment.NewLine}"
                + "CSV は帳票ごとに 1 ファイルずつ、選んだフォルダーへ書き出します。",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 4, 0, 0),
        };
        layout.Controls.Add(note, 0, 3);
        layout.SetColumnSpan(note, 2);

        var preview = new Button { Text = "プレビュー", Width = 100 };
        preview.Click += (_, _) => Preview();
        var print = new Button { Text = "印刷...", Width = 88 };
        print.Click += (_, _) => Print();
        var pdf = new Button { Text = "PDF...", Width = 88 };
        pdf.Click += (_, _) => ExportPdf();
        var excel = new Button { Text = "Excel...", Width = 88 };
        excel.Click += (_, _) => ExportExcel();
        var csv = new Button { Text = "CSV...", Width = 88 };
        csv.Click += (_, _) => ExportCsv();
        var close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Width = 88 };

        _buttons = DialogButtons.Row([preview, print, pdf, excel, csv], [close]);

        Controls.Add(layout);
        Controls.Add(_buttons);
        // Esc triggers the close button, and its Cancel result closes the dialog.
        CancelButton = close;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        // ボタン行が窓の幅に収まるよう、必要なら最小幅を広げる
        var width = _buttons.PreferredSize.Width + (Width - ClientSize.Width);
        if (Width < width) MinimumSize = new Size(width, MinimumSize.Height);
    }

    /// <summary>選んだ帳票を組み立てる。何も選ばれていないときは <see langword="null"/>。</summary>
    private (CoverInfo? Cover, List<IReportPart> Parts)? BuildParts()
    {
        var parts = new List<IReportPart>();
        foreach (var (kind, box) in _reports)
        {
            if (!box.Checked) continue;
            // Each report is built again on every action, so it reflects the project at the moment
            // of the click; a kind whose Build returns null is skipped without a message.
            if (ConcreteReports.Build(kind, _project, _calculator) is { } s) parts.Add(s);
        }

        // A cover on its own counts as a selection, so the result can hold a cover with zero
        // parts.
        if (parts.Count == 0 && !_cover.Checked)
        {
            MessageBox.Show(this, "出力する帳票を 1 つ以上選んでください。", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        return (_cover.Checked ? ConcreteReports.Cover(_project, _calculator) : null, parts);
    }

    /// <summary>
    /// Returns null only after BuildParts has shown its message, so callers simply return on null;
    /// the document also carries the license and the project's display name.
    /// </summary>
    private ReportDocument? BuildDocument()
        => BuildParts() is var (cover, parts)
            ? new ReportDocument(cover, parts, _license, _project.DisplayName)
            : null;

    private void Preview()
    {
        // The document is disposed when Preview returns, which is after the modal preview has
        // closed.
        using var document = BuildDocument();
        if (document is null) return;

        using var dialog = new PrintPreviewDialog { Document = document };
        // CanPrintOrOffer is passed as the check, so printing from inside the preview goes through
        // the same license gate as Print.
        PreviewPrintButton.Attach(dialog, document, CanPrintOrOffer);

        // プレビューは持ち主の窓と同じ大きさと場所に開く。持ち主が最大化されていれば
        // 最大化して開き、持ち主がなければ 1000x750 で開く
        var owner = Owner;
        // RestoreBounds gives the owner's normal-state rectangle while it is maximized or
        // minimized. With no owner, the preview opens at this dialog's location at 1000x750 scaled
        // for DPI.
        var target = owner is null
            ? new Rectangle(Location, Dpi.Scale(new Size(1000, 750), this))
            : owner.WindowState == FormWindowState.Normal ? owner.Bounds : owner.RestoreBounds;
        var maximized = owner?.WindowState == FormWindowState.Maximized;
        dialog.Load += (_, _) =>
        {
            // Manual start position makes the window use the assigned Bounds instead of a default
            // placement; the maximize step comes after, so restoring returns to the owner's size.
            dialog.StartPosition = FormStartPosition.Manual;
            dialog.Bounds = target;
            if (maximized) dialog.WindowState = FormWindowState.Maximized;
        };

        // With no owner, this dialog owns the preview.
        dialog.ShowDialog(owner ?? (IWin32Window)this);
    }

    /// <summary>印刷できるか。印刷できないプランなら購入を案内する。</summary>
    private bool CanPrintOrOffer()
    {
        // OfferPurchaseAsync is not awaited, so the method returns false right away and the caller
        // stops whatever the user chooses in the offer.
        if (_license.CanPrint) return true;
        LicenseUi.OfferPurchaseAsync(this, _license, "帳票の印刷",
            "選んだ帳票をプリンターへ印刷する機能です。"
            + Environment.NewLine + "プレビューでの確認は、体験版でも制限なくお使いいただけます。");
        return false;
    }

    private void Print()
    {
        // The license is checked before anything is built, so without printing rights neither a
        // document nor the printer dialog is created.
        if (!CanPrintOrOffer()) return;

        using var document = BuildDocument();
        if (document is null) return;

        using var dialog = new PrintDialog
        {
            Document = document,
            UseEXDialog = true,
        };
        // Printing starts only on OK; the dialog holds the document, so the printer the user chose
        // goes to the document's settings.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // Any failure while printing is shown as a warning instead of leaving the dialog.
            document.Print();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "印刷できません: " + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ExportCsv()
    {
        if (!_license.CanExport)
        {
            LicenseUi.OfferPurchaseAsync(this, _license, "CSV への書き出し",
                "選んだ帳票を、1 つずつ CSV ファイルにして書き出す機能です。");
            return;
        }

        // 帳票は行の形が違うので、帳票ごとに別のファイルにする
        var kinds = _reports.Where(r => r.Box.Checked).Select(r => r.Kind).ToList();
        // When only the cover is ticked, the message explains that it cannot become CSV instead of
        // asking for a selection.
        if (kinds.Count == 0)
        {
            MessageBox.Show(this,
                _cover.Checked
                    ? "表紙は表ではないので CSV にできません。ほかの帳票を選んでください。"
                    : "出力する帳票を 1 つ以上選んでください。",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var folders = new FolderBrowserDialog
        {
            Description = $"{kinds.Count} 個の CSV を書き出すフォルダーを選んでください",
            SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (folders.ShowDialog(this) != DialogResult.OK) return;

        // Keyed by kind, one path per report, with the name cleaned by FileName.
        var planned = kinds.ToDictionary(kind => kind, kind => Path.Combine(folders.SelectedPath, FileName(kind)));

        // 同名があれば確認する。既存データを断りなく置き換えない
        var collisions = planned.Values.Where(File.Exists).Select(Path.GetFileName).ToList();
        if (collisions.Count > 0)
        {
            // At most 8 names are shown; for example, 11 collisions list the first 8 and then one
            // extra line. Anything but OK cancels before any file is written.
            var answer = MessageBox.Show(this,
                $"同じ名前のファイルが {collisions.Count} 個あります。上書きしますか？"
                + Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine, collisions.Take(8))
                + (collisions.Count > 8 ? Environment.NewLine + "ほか" : ""),
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (answer != DialogResult.OK) return;
        }

        Cursor = Cursors.WaitCursor;
        try
        {
            // A failure stops the loop: files already written stay, and later ones are not tried.
            foreach (var (kind, path) in planned.Select(p => (p.Key, p.Value)))
            {
                // The encoding writes a UTF-8 byte-order mark at the start of each file, and comma
                // is passed as the separator.
                File.WriteAllText(path, QuantityExport.Build(kind, _project, _calculator, ","),
                    new UTF8Encoding(true));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "書き出せません: " + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        finally
        {
            // Runs on every path, including the early return in the catch block.
            Cursor = Cursors.Default;
        }

        MessageBox.Show(this, $"{planned.Count} 個の CSV を書き出しました。{Environment.NewLine}{folders.SelectedPath}",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>CSV 1 帳票のファイル名。帳票ごとに上書きし合わないよう種別で分ける。</summary>
    private string FileName(ReportKind kind)
    {
        var name = _project.DisplayName + "_" + QuantityExport.Title(kind) + ".csv";
        // Every character that is invalid in file names becomes '_', so a display name such as
        // "A/B" gives "A_B_" followed by the title.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    private void ExportExcel()
    {
        if (!_license.CanExport)
        {
            LicenseUi.OfferPurchaseAsync(this, _license, "Excel への書き出し",
                "選んだ帳票を、シートで分けた 1 つの Excel ファイルへ書き出す機能です。");
            return;
        }

        // Null means BuildParts has already told the user to choose something; ExcelExport takes
        // the cover and parts directly, with no print document.
        if (BuildParts() is not var (cover, parts)) return;

        using var dialog = new SaveFileDialog
        {
            Title = "Excel へ書き出し",
            Filter = "Excel ファイル (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx",
            FileName = _project.DisplayName + "_躯体数量.xlsx",
        };
        // Selection is checked before the save dialog opens, so an empty choice never asks for a
        // file name.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // Writes a single file; on failure the warning replaces the success message.
            ExcelExport.Write(dialog.FileName, cover, parts);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "書き出せません: " + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        MessageBox.Show(this, "Excel へ書き出しました。" + Environment.NewLine + dialog.FileName,
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ExportPdf()
    {
        if (!_license.CanExport)
        {
            LicenseUi.OfferPurchaseAsync(this, _license, "PDF への書き出し",
                "選んだ帳票を、印刷したままの体裁で PDF にする機能です。");
            return;
        }

        // Built before the save dialog, so an empty selection is reported before any file name is
        // asked for.
        using var document = BuildDocument();
        if (document is null) return;

        using var dialog = new SaveFileDialog
        {
            Title = "PDF へ書き出し",
            Filter = "PDF ファイル (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            FileName = _project.DisplayName + "_躯体数量.pdf",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try
        {
            // Renders the same ReportDocument used for printing, and the success message is inside
            // try, so it appears only when Write returns without throwing.
            PdfReportWriter.Write(document, dialog.FileName);
            MessageBox.Show(this, "PDF へ書き出しました。" + Environment.NewLine + dialog.FileName,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "書き出せません: " + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Puts the cursor back after both success and failure.
            Cursor = Cursors.Default;
        }
    }
}
