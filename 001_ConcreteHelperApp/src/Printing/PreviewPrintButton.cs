/*
 * Swaps the print button of a PrintPreviewDialog's toolbar for one that runs an optional
 * permission check and then a PrintDialog before printing. Attach takes the first ToolStrip and
 * treats its first item as the print button; if either is missing the dialog is left unchanged.
 * The new button copies text, image and display settings so the toolbar looks the same.
 */
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ConcreteHelper.App.Printing;

/// <summary>
/// 印刷プレビューのツールバーにある「印刷」ボタンを差し替える。
///
/// <see cref="PrintPreviewDialog"/> の印刷ボタンは <see cref="PrintDocument.Print"/> を
/// 直接呼ぶため、規定のプリンターへ有無を言わさず送ってしまう。作業現場の PC には
/// 現場印刷用と PDF 用など複数のプリンターがあるのが常なので、ダイアログを介さず
/// 紙に出るのは困る。差し替え後は、プリンターを選べるダイアログを
/// 挟んでから印刷する。
/// </summary>
public static class PreviewPrintButton
{
    public static void Attach(PrintPreviewDialog preview, PrintDocument document, Func<bool>? canPrint = null)
    {
        var toolbar = preview.Controls.OfType<ToolStrip>().FirstOrDefault();
        if (toolbar == null || toolbar.Items.Count == 0) return;
        // A non-button first item is left in place, with no error.
        if (toolbar.Items[0] is not ToolStripButton original) return;

        var printButton = new ToolStripButton(original.Text, original.Image)
        {
            DisplayStyle = original.DisplayStyle,
            ImageTransparentColor = original.ImageTransparentColor,
            ToolTipText = "印刷（プリンターを選べます）",
            AutoSize = original.AutoSize,
        };
        printButton.Click += (_, _) =>
        {
            // A false result stops before any dialog opens.
            if (canPrint != null && !canPrint()) return;
            Print(preview, document);
        };
        // Removing then inserting at index 0 keeps the button in the original position.
        toolbar.Items.RemoveAt(0);
        toolbar.Items.Insert(0, printButton);
    }

    private static void Print(PrintPreviewDialog preview, PrintDocument document)
    {
        // Captured before the dialog and restored after OK, so the printout keeps the paper size
        // the preview laid out, whatever the dialog left in the settings.
        var previousSize = document.DefaultPageSettings.PaperSize;
        using var dialog = new PrintDialog
        {
            Document = document,
            UseEXDialog = true,
            AllowSomePages = false,
            AllowSelection = false,
            AllowPrintToFile = true
        };
        if (dialog.ShowDialog(preview) != DialogResult.OK) return;

        // プレビューで組んだ用紙サイズのまま印刷する。
        document.DefaultPageSettings.PaperSize = previousSize;
        try
        {
            document.Print();
        }
        catch (InvalidPrinterException)
        {
            MessageBox.Show(preview, "プリンターが見つかりません。プリンターの設定を確認してください。",
                "印刷", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(preview, "印刷できません: " + ex.Message,
                "印刷", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
