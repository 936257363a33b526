/*
 * Collects one opening for a wall member (its name, its distance along the centerline, its width,
 * sill and height) and shows the face area and the volume that will be removed. The constructor
 * fills the distance and width from the values passed in and the name from project.NextVoidName(),
 * and uses 800 and 2000 mm as the default sill and height. Choosing a template overwrites the
 * width, sill and height. Each edit to the four number boxes reruns UpdateResult, which redraws
 * the result text and sets whether OK is enabled from Validate. OnFormClosing runs Validate again
 * before an OK close, and callers read the result through the public properties.
 */
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Dialogs;

/// <summary>
/// 壁の部材に開口を 1 つ追加するダイアログ。
/// 開口名・芯線始点からの距離・幅・窓台の高さ・高さを入れると、取り除く容積が出る。
///
/// 距離・幅は、図面で壁に沿ってクリックした 2 点から入れておけば、
/// ここでは手で番号を打たずに済む。もちろん図に無い開口は、このダイアログで入れる。
/// </summary>
public sealed class WallOpeningDialog : DpiAwareForm
{
    private readonly Member _wall;
    private readonly ConcreteProject _project;
    private readonly PageCalibration _calibration;
    /// <summary>
    /// When CenterlineLengthM gives null this is 0, and then every distance of 0 or more fails
    /// Validate, so OK stays disabled.
    /// </summary>
    private readonly double _wallLengthM;

    public string OpeningName => _name.Text.Trim();

    /// <summary>
    /// Parse gives 0 for text it cannot read, so a blank or bad width or height fails Validate.
    /// </summary>
    public double OffsetMm => Parse(_offset);

    public double WidthMm => Parse(_width);

    public double SillMm => Parse(_sill);

    public double HeightMm => Parse(_height);

    /// <summary>選んだ建具。選んでいなければ null。</summary>
    public string? TemplateName => (_template.SelectedItem as OpeningTemplate)?.Name;

    private readonly TextBox _name = new() { Width = 140 };
    private readonly ComboBox _template = new() { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _offset = new() { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _width = new() { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _sill = new() { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _height = new() { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly Label _result = new() { AutoSize = true, MaximumSize = new Size(380, 0), ForeColor = Color.FromArgb(0, 96, 210) };
    private readonly Button _ok = new() { Text = "OK", DialogResult = DialogResult.OK, Width = 88 };

    public WallOpeningDialog(Member wall, ConcreteProject project, PageCalibration calibration, double offsetMm, double widthMm)
    {
        _wall = wall;
        _project = project;
        _calibration = calibration;
        _wallLengthM = MemberGeometry.CenterlineLengthM(wall, calibration) ?? 0d;

        Text = "壁に開口を追加";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        _name.Text = project.NextVoidName();
        // The "0.#" format keeps one decimal place, so 1234.56 shows as "1234.6".
        _offset.Text = offsetMm.ToString("0.#");
        _width.Text = widthMm.ToString("0.#");
        _sill.Text = "800";
        _height.Text = "2000";

        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
        var row = 0;
        Row("開口の名称:", _name);
        Row("対象の壁:", new Label
        {
            Text = $"{wall.Name}（芯線 {_wallLengthM:0.000} m・壁厚 {wall.WidthMm:0} mm）",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 6, 3, 3),
        });
        // This first item is a plain string, so selecting it makes TemplateName null and
        // ApplyTemplate return early.
        _template.Items.Add("（指定なし）");
        foreach (var template in project.OpeningTemplates.OrderBy(t => t.Order))
        {
            _template.Items.Add(template);
        }
        // This is set before the handler is attached, so no ApplyTemplate call happens during
        // construction.
        _template.SelectedIndex = 0;
        _template.SelectedIndexChanged += (_, _) => ApplyTemplate();
        Row("建具:", _template);
        Row("芯線始点からの距離 (mm):", _offset);
        Row("開口の幅 (mm):", _width);
        // The hint goes in column 1 only and takes its own row just under the width row.
        layout.Controls.Add(new Label
        {
            Text = "↑ 図面でクリックした 2 点から入れています。端数は直せます",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(3, 0, 3, 6),
        }, 1, row++);
        Row("窓台の高さ (mm):", _sill);
        Row("開口の高さ (mm):", _height);
        Row("算出:", _result);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(8) };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 88 };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_ok);
        Controls.Add(layout);
        Controls.Add(buttons);
        AcceptButton = _ok;
        CancelButton = cancel;

        foreach (var box in new[] { _offset, _width, _sill, _height })
        {
            box.TextChanged += (_, _) => UpdateResult();
        }
        // Fills the result and the OK state before the dialog is first shown.
        UpdateResult();
        // The focus starts on the sill with its text selected, so typing replaces the 800 default.
        _sill.Select();
        _sill.SelectAll();

        // Puts the label in column 0 and the control in column 1, then advances the shared row
        // counter, so the order of Row calls sets the order on the form.
        void Row(string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 8, 3) }, 0, row);
            layout.Controls.Add(control, 1, row);
            row++;
        }
    }

    private static double Parse(TextBox box) => NumberInput.TryParse(box.Text, out var value) ? value : 0d;

    /// <summary>建具を選んだら、幅・窓台・高さをその値に合わせる。</summary>
    private void ApplyTemplate()
    {
        // The placeholder string or no selection leaves the current values unchanged.
        if (_template.SelectedItem is not OpeningTemplate template)
        {
            return;
        }
        // Each assignment fires TextChanged, so UpdateResult runs once per box.
        _width.Text = template.WidthMm.ToString("0.###");
        _sill.Text = template.SillMm.ToString("0.###");
        _height.Text = template.HeightMm.ToString("0.###");
    }

    private void UpdateResult()
    {
        // Example: a width of 900 and a height of 2000 give 0.9 × 2.0 = 1.8 m², and a 200 mm wall
        // gives 1.8 × 0.2 = 0.36 m³.
        var faceArea = WidthMm / 1000d * (HeightMm / 1000d);
        var volume = faceArea * _wall.WidthMm / 1000d;
        // 建築数量積算基準どおり、見付面積がしきい値以下の開口は控除しない。
        // 設定で止められる（MinVoidFaceAreaM2 = 0）。止めたときは取り除く体積を出す。
        var exempt = _project.MinVoidFaceAreaM2 > 0d && faceArea <= _project.MinVoidFaceAreaM2;
        var lines = new List<string>
        {
            exempt
                ? $"見付面積 {faceArea:0.000} m²"
                : $"見付面積 {faceArea:0.000} m²　取り除く体積 {volume:0.000} m³",
        };
        if (exempt)
        {
            lines.Add(
                "⚠ この開口はコンクリート・型枠とも控除されません。"
                + $"見付面積が非控除のしきい値（{_project.MinVoidFaceAreaM2:0.##} m²）以下だからです"
                + "（建築数量積算基準の扱い。設定 →「物件の設定」で変えられます）");
        }
        // Red marks an exempt opening, and blue is the same as the starting colour.
        _result.ForeColor = exempt ? Color.FromArgb(190, 60, 50) : Color.FromArgb(0, 96, 210);
        // There is a 0.5 mm tolerance. On a 5.000 m wall, a distance of 4500 plus a width of 600
        // gives 5100 > 5000.5 and shows the warning. This only warns and does not block OK.
        if (OffsetMm + WidthMm > _wallLengthM * 1000d + 0.5)
        {
            lines.Add($"※ 開口が壁の端（{_wallLengthM * 1000d:0} mm）をはみ出しています。"
                + "はみ出したぶんは切り詰められます");
        }
        _result.Text = string.Join("\n", lines);
        // The error text is thrown away here and is only shown on close.
        _ok.Enabled = Validate(out _);
    }

    /// <summary>
    /// The checks run in order and the first failure sets the only message. The distance must be in
    /// the range [0, wall length) mm, and running past the wall end is not an error.
    /// </summary>
    private bool Validate(out string? error)
    {
        error = null;
        if (OpeningName.Length == 0)
        {
            error = "開口の名称を入力してください。";
        }
        else if (WidthMm <= 0d)
        {
            error = "開口の幅は 0 より大きい値を入力してください。";
        }
        else if (HeightMm <= 0d)
        {
            error = "開口の高さは 0 より大きい値を入力してください。";
        }
        else if (OffsetMm < 0d)
        {
            error = "距離は 0 以上にしてください。";
        }
        else if (OffsetMm >= _wallLengthM * 1000d)
        {
            error = "距離が壁の長さを超えています。";
        }
        return error == null;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // On an OK close with bad input, this shows the first error and cancels the close so the
        // user can correct it.
        if (DialogResult == DialogResult.OK && !Validate(out var error))
        {
            MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }
}
