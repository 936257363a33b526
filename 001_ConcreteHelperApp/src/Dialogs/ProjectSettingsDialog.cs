/*
 * Edits a ConcreteProject's per-project settings in a modal dialog. The constructor copies the
 * project's current values into text boxes, check boxes and a grade drop-down. It then lays out
 * each setting as a label, an input and a gray note. Nothing is written back until the form closes
 * with OK. At that point OnFormClosing parses and range-checks every number and keeps the dialog
 * open with a warning on the first failure. Otherwise it writes all values to the project at once
 * and marks it dirty; Cancel leaves the project untouched.
 */
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Dialogs;

/// <summary>
/// 物件ごとの設定ダイアログ（GL・接触許容差・控除しきい値・外部側面の扱い・コンクリートロス率）。
/// </summary>
public sealed class ProjectSettingsDialog : DpiAwareForm
{
    /// <summary>
    /// The project is edited in place, and only OnFormClosing writes to it.
    /// </summary>
    private readonly ConcreteProject _project;

    private readonly TextBox _glLevel = new() { Width = 90, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _tolerance = new() { Width = 90, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _minVoidFace = new() { Width = 90, TextAlign = HorizontalAlignment.Right };
    private readonly CheckBox _undergroundSides = new() { Text = "地中の側面を型枠に含める", AutoSize = true };
    private readonly CheckBox _groundBottom = new() { Text = "地盤に接する下面を型枠に含める", AutoSize = true };
    private readonly ComboBox _defaultGrade = new() { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _lossRate = new() { Width = 90, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _rounding = new() { Width = 90, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _formworkMultiplier = new() { Width = 90, TextAlign = HorizontalAlignment.Right };
    /// <summary>
    /// Kept as a field, unlike the cancel button, so it can be set as AcceptButton. Its
    /// DialogResult of OK makes a click set the form's result and start closing, which
    /// OnFormClosing then validates.
    /// </summary>
    private readonly Button _ok = new() { Text = "OK", DialogResult = DialogResult.OK, Width = 88 };

    public ProjectSettingsDialog(ConcreteProject project)
    {
        _project = project;
        Text = "物件の設定";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        // "0.###" shows up to three decimals without trailing zeros, so 1.03 shows as "1.03" and 1
        // as "1". A value with more decimals appears rounded in the box and is saved rounded if
        // the user presses OK.
        _glLevel.Text = project.GlLevelMm.ToString("0.###");
        _tolerance.Text = project.ToleranceMm.ToString("0.###");
        _minVoidFace.Text = project.MinVoidFaceAreaM2.ToString("0.###");
        _undergroundSides.Checked = project.CountUndergroundSides;
        _groundBottom.Checked = project.CountGroundContactBottom;
        _lossRate.Text = project.ConcreteLossRate.ToString("0.###");
        _rounding.Text = project.OrderRoundingM3.ToString("0.###");
        _formworkMultiplier.Text = project.FormworkMultiplier.ToString("0.###");

        foreach (ConcreteGrade grade in project.OrderedGrades)
            _defaultGrade.Items.Add(grade);
        // If the project's default grade is not among the ordered grades, SelectedIndex stays -1
        // and the first grade is chosen instead. With no grades the combo stays empty.
        _defaultGrade.SelectedItem = project.DefaultGrade;
        if (_defaultGrade.SelectedIndex < 0 && _defaultGrade.Items.Count > 0)
            _defaultGrade.SelectedIndex = 0;
        // Sizing must follow the item loop because it measures the items' text.
        FitToItems(_defaultGrade);

        var layout = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Padding = new Padding(12),
            Dock = DockStyle.Fill
        };
        // Row advances this counter by two per setting: one row for the label and input, one for
        // the note.
        int row = 0;
        Row(layout, "GL（地盤面）の高さ (mm):", _glLevel,
            "「階高の設定」で入れる FL の絶対高と同じ基準で、地盤面の高さを入れます。" +
            "1FL を ±0 にして拾っているなら、GL は -500 のような負の値になります。" +
            "型枠で地中か地上かを分けるのに使います", ref row);
        Row(layout, "接触許容差 (mm):", _tolerance,
            "図面から拾った座標の誤差を吸収します。この距離以下の重なりは「誤差」とみなして控除しません。既定 1", ref row);
        Row(layout, "小開口の非控除しきい値 (m²):", _minVoidFace,
            "見付面積がこの値以下の開口は、コンクリート・型枠とも控除しません。建築数量積算基準にならった既定は 0.5。0 にすると常に控除します", ref row);
        Row(layout, "型枠（地盤まわり）:", _undergroundSides,
            "基礎・地中梁の側面です。型枠を立てて埋め戻す一般的な施工なら入れたまま、土羽打ちなら外します", ref row);
        // The empty label puts this check box under the previous check box's heading.
        Row(layout, "", _groundBottom,
            "掘削底・捨てコンの上に接する下面です。ふつうは型枠が要らないので既定では外してあります", ref row);
        Row(layout, "既定のコンクリート種別:", _defaultGrade,
            "部材に種別を指定しなかったときに使う種別です。中身は 設定 →「コンクリート種別の設定」で変えられます", ref row);
        Row(layout, "コンクリートのロス率:", _lossRate,
            "発注量に掛ける率です（既定 1.03）。種別ごとに個別のロス率を入れると、そちらが優先されます。拾った体積そのものは変わりません", ref row);
        Row(layout, "発注量の丸め (m³):", _rounding,
            "この単位で切り上げます（既定 0.5）。0 にすると丸めません。種別ごとに丸めてから合計します", ref row);
        Row(layout, "型枠の一括割増率:", _formworkMultiplier,
            "型枠種別ごとの割増率にさらに掛かります（既定 1）。集計表の「割増後」にだけ効き、拾った面積は変わりません", ref row);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Padding = new Padding(8)
        };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 88 };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_ok);

        Controls.Add(layout);
        Controls.Add(buttons);
        AcceptButton = _ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Measures the longest item text and adds the scroll bar width plus 12 px. The drop-down list
    /// may grow to that width. The box itself never shrinks below its set width and is capped at
    /// 460 px. For example, a 300 px item with a 17 px scroll bar gives 329, so a 220 px box
    /// becomes 329 px.
    /// </summary>
    private static void FitToItems(ComboBox combo)
    {
        int width = 0;
        foreach (object? item in combo.Items)
            width = Math.Max(width, TextRenderer.MeasureText(item?.ToString(), combo.Font).Width);
        width += SystemInformation.VerticalScrollBarWidth + 12;
        combo.DropDownWidth = Math.Max(combo.Width, width);
        combo.Width = Math.Min(Math.Max(width, combo.Width), 460);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Validation runs only when closing with OK, so Cancel never shows a warning.
        if (DialogResult == DialogResult.OK)
        {
            bool okGl = NumberInput.TryParse(_glLevel.Text, out double gl);
            // GL accepts any number, including negative values. Tolerance, the void threshold and
            // rounding may be zero, while the loss rate and the formwork multiplier must be
            // strictly positive.
            bool okTol = NumberInput.TryParse(_tolerance.Text, out double tol) && tol >= 0.0;
            bool okVoid = NumberInput.TryParse(_minVoidFace.Text, out double voidArea) && voidArea >= 0.0;
            bool okLoss = NumberInput.TryParse(_lossRate.Text, out double loss) && loss > 0.0;
            bool okRound = NumberInput.TryParse(_rounding.Text, out double rounding) && rounding >= 0.0;
            bool okMult = NumberInput.TryParse(_formworkMultiplier.Text, out double multiplier) && multiplier > 0.0;
            // The chain checks fields in screen order, so only the first failing field's message
            // is shown.
            string? error =
                !okGl ? "GL の高さは数値を入力してください（負の値も入れられます）。"
                : !okTol ? "接触許容差は 0 以上の数値を入力してください。"
                : !okVoid ? "小開口のしきい値は 0 以上の数値を入力してください。"
                : !okLoss ? "コンクリートのロス率は 0 より大きい数値を入力してください。"
                : !okRound ? "発注量の丸めは 0 以上の数値を入力してください（0 なら丸めません）。"
                : !okMult ? "型枠の一括割増率は 0 より大きい数値を入力してください。"
                : null;
            if (error is not null)
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Cancelling the close keeps the dialog open with the entered text intact for
                // correction. Nothing has been written to the project yet.
                e.Cancel = true;
                return;
            }
            // Assignment starts only after every check has passed, so the project is never left
            // half updated.
            _project.GlLevelMm = gl;
            _project.ToleranceMm = tol;
            _project.MinVoidFaceAreaM2 = voidArea;
            _project.CountUndergroundSides = _undergroundSides.Checked;
            _project.CountGroundContactBottom = _groundBottom.Checked;
            _project.ConcreteLossRate = loss;
            _project.OrderRoundingM3 = rounding;
            _project.FormworkMultiplier = multiplier;
            // With no selection (no grades), DefaultGradeId keeps its previous value.
            if (_defaultGrade.SelectedItem is ConcreteGrade grade)
                _project.DefaultGradeId = grade.Id;
            // The project is marked changed on every OK, even if no value differs.
            _project.MarkDirty();
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Puts the label in column 0 and the control in column 1, then a gray note under the control
    /// that wraps at 420 px. The counter moves forward by two through ref, so every call must share
    /// the same variable.
    /// </summary>
    private static void Row(TableLayoutPanel layout, string label, Control control, string note, ref int row)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 8, 3) }, 0, row);
        layout.Controls.Add(control, 1, row);
        row++;
        layout.Controls.Add(new Label
        {
            Text = note,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(3, 0, 3, 10)
        }, 1, row);
        row++;
    }
}
