/*
 * Collects building coordinates in millimetres for two points already picked on the page and
 * returns them as two AlignmentAnchor values. Four text boxes hold X and Y for each point. A combo
 * box per point can copy X and Y from a known anchor into that row's boxes. First and Second read
 * the boxes on every access and pair them with the page points given to the constructor, so they
 * are meant to be read after the dialog closes with OK. OK stays enabled only while every box
 * passes NumberInput.TryParse.
 */
using ConcreteHelper.App.Pdf;

namespace ConcreteHelper.App.Dialogs.MeasureDrawingDialogs;

/// <summary>
/// 位置合わせの 2 点に建物座標（mm）を入れるダイアログ。ほかのページで使った基準点から選べる。
/// </summary>
public sealed class AlignmentDialog : DpiAwareForm
{
    /// <summary>
    /// Box 2·i holds point i's X and box 2·i+1 holds its Y; the constructor and Anchor both rely on
    /// this layout.
    /// </summary>
    private readonly TextBox[] _boxes = Enumerable.Range(0, 4)
        .Select(_ => new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right }).ToArray();

    /// <summary>The two anchors with the picked page points.</summary>
    public AlignmentAnchor First => Anchor(0);
    public AlignmentAnchor Second => Anchor(1);

    /// <summary>
    /// The two picked page points, in the order of First and Second.
    /// </summary>
    private readonly PointF[] _page;

    public AlignmentDialog(PointF first, PointF second, IEnumerable<AlignmentAnchor> known)
    {
        _page = [first, second];
        Text = "位置合わせ（建物座標）";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        var layout = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
        layout.Controls.Add(new Label
        {
            Text = "クリックした 2 点の建物座標を mm で入れてください（通り芯の交点など）。",
            AutoSize = true, Margin = new Padding(3, 3, 3, 9),
        }, 0, 0);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0), 4);
        var anchors = known.ToList();
        for (int i = 0; i < 2; i++)
        {
            var choice = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            // Item 0 is a placeholder, so item n maps to anchors[n - 1] in the handler below.
            choice.Items.Add("（既存の基準点から選ぶ）");
            foreach (var a in anchors) choice.Items.Add($"X {a.XMm:#,0} / Y {a.YMm:#,0}");
            choice.SelectedIndex = 0;
            // With no known anchors the combo shows only the placeholder and is disabled.
            choice.Enabled = anchors.Count > 0;
            // A copy of i for the handler: the lambda would otherwise capture the loop variable
            // itself, see 2 after the loop and index past the four boxes.
            int row = i;
            choice.SelectedIndexChanged += (_, _) =>
            {
                if (choice.SelectedIndex <= 0) return;
                var a = anchors[choice.SelectedIndex - 1];
                // The "0.#" format keeps at most one decimal, so a known anchor at 1234.56 mm
                // fills in 1234.6.
                _boxes[row * 2].Text = a.XMm.ToString("0.#");
                _boxes[row * 2 + 1].Text = a.YMm.ToString("0.#");
            };
            layout.Controls.Add(new Label { Text = $"{i + 1} 点目  X (mm):", AutoSize = true, Anchor = AnchorStyles.Left }, 0, i + 1);
            layout.Controls.Add(_boxes[i * 2], 1, i + 1);
            layout.Controls.Add(new Label { Text = "Y (mm):", AutoSize = true, Anchor = AnchorStyles.Left }, 2, i + 1);
            var yCell = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            yCell.Controls.Add(_boxes[i * 2 + 1]);
            yCell.Controls.Add(choice);
            layout.Controls.Add(yCell, 3, i + 1);
        }
        // This runs before the TextChanged handlers are attached, so no check runs here and OK
        // keeps its default enabled state for "0".
        foreach (var box in _boxes) box.Text = "0";

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 88 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 88 };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(8) };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        Controls.Add(layout);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;
        // Any edit re-checks all four boxes, so OK turns off as soon as one of them fails to
        // parse.
        foreach (var box in _boxes) box.TextChanged += (_, _) => ok.Enabled = _boxes.All(b => NumberInput.TryParse(b.Text, out _));
    }

    private AlignmentAnchor Anchor(int i) => new()
    {
        XMm = NumberInput.Value(_boxes[i * 2].Text),
        YMm = NumberInput.Value(_boxes[i * 2 + 1].Text),
        Page = _page[i],
    };
}
