/*
 * A dialog that turns two picked points into a reference length: the user chooses whether the real
 * size applies to the X or the Y component and enters millimetres. Both points are rotated through
 * the given PageCalibration before their components are compared. Every change to the text box or
 * the axis buttons re-runs UpdatePreview, which measures the paper length, shows it in mm and
 * derives the implied scale. OK is enabled only while the entry is a positive number and the
 * measured length is nonzero, and Axis and ActualMm expose the result.
 */
using System.Drawing;
using System.Windows.Forms;
using ConcreteHelper.App.Model;

namespace ConcreteHelper.App.Pdf;

/// <summary>
/// 基準寸法（2 点で指定した区間の実寸）を設定するダイアログ。
/// X / Y どちらの回転座標に作用させるかと、mm の実寸を入力する。
/// </summary>
public sealed class ReferenceDimensionDialog : DpiAwareForm
{
    private readonly PageCalibration _calibration;
    private readonly PointF _a;
    private readonly PointF _b;

    private readonly RadioButton _axisX = new() { Text = "X 方向（横）", AutoSize = true };
    private readonly RadioButton _axisY = new() { Text = "Y 方向（縦）", AutoSize = true };
    private readonly TextBox _mmBox = new() { Width = 120, TextAlign = HorizontalAlignment.Right };
    private readonly Label _measured = new() { AutoSize = true };
    private readonly Label _preview = new() { AutoSize = true, ForeColor = Color.FromArgb(0, 96, 210) };
    private readonly Button _ok = new() { Text = "OK", DialogResult = DialogResult.OK, Width = 88 };

    /// <summary>
    /// Y is reported only when its button is checked; any other state reads as X.
    /// </summary>
    public CalibrationAxis Axis => _axisY.Checked ? CalibrationAxis.Y : CalibrationAxis.X;
    /// <summary>
    /// Set only when the preview finds a valid entry, so after an invalid edit it keeps the last
    /// valid value, or 0 if none was ever entered.
    /// </summary>
    public double ActualMm { get; private set; }

    public ReferenceDimensionDialog(PageCalibration calibration, PointF a, PointF b)
    {
        _calibration = calibration;
        _a = a;
        _b = b;

        Text = "基準寸法の設定";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        // 回転後の座標で区間の大きい方向を初期値にする
        var ra = calibration.Rotate(a);
        var rb = calibration.Rotate(b);
        // The larger rotated component picks the default axis, and ties go to X: a rotated
        // difference of (30, 120) selects Y.
        bool preferX = Math.Abs(rb.X - ra.X) >= Math.Abs(rb.Y - ra.Y);
        _axisX.Checked = preferX;
        _axisY.Checked = !preferX;

        var layout = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Padding = new Padding(12),
            Dock = DockStyle.Fill
        };
        layout.Controls.Add(new Label { Text = "図面上の長さ:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(_measured, 1, 0);
        layout.Controls.Add(new Label { Text = "適用方向:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        var axisPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        axisPanel.Controls.Add(_axisX);
        axisPanel.Controls.Add(_axisY);
        layout.Controls.Add(axisPanel, 1, 1);
        layout.Controls.Add(new Label { Text = "実寸 (mm):", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        var mmPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        mmPanel.Controls.Add(_mmBox);
        mmPanel.Controls.Add(new Label
        {
            Text = "例: 3640（＝3.64m）",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Padding = new Padding(4, 4, 0, 0)
        });
        layout.Controls.Add(mmPanel, 1, 2);
        layout.Controls.Add(new Label { Text = "換算:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
        layout.Controls.Add(_preview, 1, 3);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Padding = new Padding(8)
        };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 88 };
        buttons.Controls.Add(cancel);
        // With right-to-left flow, Cancel, added first, ends up rightmost and OK sits to its left.
        buttons.Controls.Add(_ok);

        // layout is added first and so sits in front of buttons; WinForms docks the bottom button
        // strip first, and layout fills the space that remains.
        Controls.Add(layout);
        Controls.Add(buttons);
        AcceptButton = _ok;
        CancelButton = cancel;

        _mmBox.TextChanged += (_, _) => UpdatePreview();
        _axisX.CheckedChanged += (_, _) => UpdatePreview();
        _axisY.CheckedChanged += (_, _) => UpdatePreview();
        // Runs once after the handlers are wired, so the labels and OK's state reflect the initial
        // empty box.
        UpdatePreview();
        _mmBox.Select();
    }

    /// <summary>選択方向の紙面上の長さ（pt）。その成分がほぼ 0 のときは区間長を返す。</summary>
    private double MeasuredComponent()
    {
        var ra = _calibration.Rotate(_a);
        var rb = _calibration.Rotate(_b);
        double d = Axis == CalibrationAxis.X ? Math.Abs(rb.X - ra.X) : Math.Abs(rb.Y - ra.Y);
        // If the chosen component is essentially zero, such as X picked for two vertically aligned
        // points, the full distance is used instead so the perpendicular choice still gives a
        // usable length.
        if (d < 1e-6)
        {
            double dx = rb.X - ra.X, dy = rb.Y - ra.Y;
            d = Math.Sqrt(dx * dx + dy * dy);
        }
        return d;
    }

    private void UpdatePreview()
    {
        double paper = MeasuredComponent();
        _measured.Text = $"{paper * PaperUnit.MmPerPt:0.0} mm（紙面上・{(Axis == CalibrationAxis.X ? "X" : "Y")} 成分）";

        // Requiring paper > 1e-6 guards the division below when the two points coincide.
        bool ok = NumberInput.TryParse(_mmBox.Text, out double mm) && mm > 0 && paper > 1e-6;
        _ok.Enabled = ok;
        if (ok)
        {
            // 紙面上の mm に対する実寸の比を 1/x の x として出す。
            double scale = mm / paper / PaperUnit.MmPerPt;
            _preview.Text = $"縮尺 約 1/{scale:0.#}";
            ActualMm = mm;
        }
        else
        {
            _preview.Text = "実寸を入力してください";
        }
    }
}
