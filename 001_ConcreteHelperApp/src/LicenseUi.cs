using System.Diagnostics;
using ConcreteHelper.App.Dialogs;

namespace ConcreteHelper.App;

/// <summary>The purchase offer shown when the trial reaches a feature it does not include.</summary>
public static class LicenseUi
{
    /// <summary>
    /// Shows the offer for <paramref name="feature"/> once the caller's handler has returned (so a
    /// caller may veto its event first), and completes when the offer is closed.
    /// </summary>
    public static async Task OfferPurchaseAsync(IWin32Window owner, ILicenseService license, string feature, string message)
    {
        await Task.Yield();
        using var dialog = new DpiAwareForm
        {
            Text = "製品版のご案内", Font = new Font("Yu Gothic UI", 9.5f),
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        AppIcon.Apply(dialog);
        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 4) };
        void Add(Control c) => layout.Controls.Add(c, 0, layout.RowCount++);
        Add(new Label { Text = $"「{feature}」は製品版の機能です。", AutoSize = true, Font = new Font(dialog.Font, FontStyle.Bold) });
        Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(3, 6, 3, 6) });
        Add(new Label
        {
            Text = $"現在のライセンス: {KeyLicenseService.StateName(license)}" + Environment.NewLine
                + $"購入ページ: {SiteInfo.PurchaseUrl}" + Environment.NewLine + $"お問い合わせ: {SiteInfo.SupportMail}",
            AutoSize = true, ForeColor = SystemColors.GrayText,
        });

        var buy = new Button { Text = "購入ページを開く", Width = 140 };
        buy.Click += (_, _) => OpenPurchasePage(dialog);
        var close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Width = 88 };
        dialog.Controls.Add(layout);
        dialog.Controls.Add(DialogButtons.Row([buy], close));
        dialog.CancelButton = close;
        dialog.ShowDialog(owner);
    }

    /// <summary>Opens the purchase page in the browser; tells the address when none opens.</summary>
    public static void OpenPurchasePage(IWin32Window owner)
    {
        try
        {
            Process.Start(new ProcessStartInfo(SiteInfo.PurchaseUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, $"ブラウザーを開けませんでした。\n{SiteInfo.PurchaseUrl}\n\n{ex.Message}", "製品版のご案内",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
