namespace ConcreteHelper.App.Dialogs;

/// <summary>ライセンスキーを入力するダイアログ。キーの確認は <see cref="KeyLicenseService"/> に任せる。</summary>
public sealed class LicenseKeyDialog : DpiAwareForm
{
    public LicenseKeyDialog(KeyLicenseService license)
    {
        Text = "ライセンスキーの入力";
        Font = new Font("Yu Gothic UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        var key = new TextBox { Width = 340 };
        var result = new Label { AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = Color.FromArgb(200, 40, 40) };
        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 4) };
        void Add(Control c) => layout.Controls.Add(c, 0, layout.RowCount++);
        Add(new Label { Text = "購入時にお知らせしたライセンスキーを入力してください。", AutoSize = true });
        Add(key);
        Add(result);
        Add(new Label
        {
            Text = $"購入ページ: {SiteInfo.PurchaseUrl}{Environment.NewLine}お問い合わせ: {SiteInfo.SupportMail}",
            AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 6, 3, 3),
        });

        var register = new Button { Text = "登録", Width = 88 };
        // Register has no DialogResult, so a rejected key keeps the dialog open with the message
        // shown.
        register.Click += (_, _) =>
        {
            if (license.TryActivate(key.Text, out var message))
            {
                // Set only on success, which closes the dialog with OK.
                DialogResult = DialogResult.OK;
                return;
            }
            result.Text = message;
            key.Focus();
        };
        var buy = new Button { Text = "購入ページを開く", Width = 140 };
        buy.Click += (_, _) => LicenseUi.OpenPurchasePage(this);
        var cancel = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Width = 88 };
        Controls.Add(layout);
        Controls.Add(DialogButtons.Row([buy], register, cancel));
        // Enter registers the key; Esc closes without registering.
        AcceptButton = register;
        CancelButton = cancel;
    }
}
