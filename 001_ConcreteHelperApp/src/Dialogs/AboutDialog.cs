using System.Reflection;

namespace ConcreteHelper.App.Dialogs;

/// <summary>バージョン情報。プログラム名、版、ライセンスの状態と問い合わせ先を示す。</summary>
public sealed class AboutDialog : DpiAwareForm
{
    public AboutDialog(ILicenseService license)
    {
        Text = "バージョン情報";
        Font = new Font("Yu Gothic UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 4) };
        // Each call puts the control in a new row below the last, so the rows follow the call
        // order.
        void Add(Control c) => layout.Controls.Add(c, 0, layout.RowCount++);
        Add(new Label { Text = "建築コンクリートヘルパー", AutoSize = true, Font = new Font(Font.FontFamily, 14f, FontStyle.Bold) });
        Add(new Label { Text = $"バージョン {version}", AutoSize = true });
        Add(new Label { Text = $"ライセンス: {KeyLicenseService.StateName(license)}", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
        // The trial limits are shown only while the licence is not purchased.
        if (!license.IsPurchased)
            Add(new Label
            {
                Text = "体験版では、プリンターへの印刷と書き出しができず、各 PDF の 1 ページ目だけを扱えます。",
                AutoSize = true, MaximumSize = new Size(380, 0), ForeColor = SystemColors.GrayText,
            });
        var site = new LinkLabel { Text = SiteInfo.PurchaseUrl, AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
        // Opening the page goes through LicenseUi with this dialog as owner, not by launching the
        // link text directly.
        site.LinkClicked += (_, _) => LicenseUi.OpenPurchasePage(this);
        Add(site);
        Add(new Label { Text = $"お問い合わせ: {SiteInfo.SupportMail}", AutoSize = true });

        var close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Width = 88 };
        Controls.Add(layout);
        Controls.Add(DialogButtons.Row([], close));
        // There is nothing to confirm, so Enter and Esc both close the dialog.
        AcceptButton = CancelButton = close;
    }
}
