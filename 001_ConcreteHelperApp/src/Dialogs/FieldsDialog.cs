namespace ConcreteHelper.App.Dialogs;

/// <summary>
/// 見出しと入力欄を並べる設定ダイアログの土台。OK で全部の欄が読めたときだけ書き込み、
/// 読めない欄があればその欄へ移って知らせる。
/// </summary>
public class FieldsDialog : DpiAwareForm
{
    /// <summary>
    /// Read returns CellInput.Invalid for text that does not parse; Set receives the value Read
    /// returned.
    /// </summary>
    private sealed record Field(Control Control, string Label, Func<object?> Read, Action<object?> Set, string Hint);

    private readonly List<Field> _fields = [];
    private readonly TableLayoutPanel _layout = new() { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12) };
    /// <summary>
    /// Starts at -2 so the constructor's NextColumn puts the first pair at columns 0 and 1.
    /// </summary>
    private int _column = -2;
    private int _row;

    public FieldsDialog(string title)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);
        NextColumn();

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 96 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 96 };
        Controls.Add(_layout);
        Controls.Add(DialogButtons.Row(Array.Empty<Control>(), new Control[] { cancel, ok }));
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>続く欄を右の新しい列に置く。</summary>
    protected void NextColumn()
    {
        _column += 2;
        // Each pair is a label and a control, so the second pair (columns 2 and 3) needs
        // ColumnCount 4.
        _layout.ColumnCount = _column + 2;
        _row = 0;
    }

    protected void AddSection(string title)
        => Place(new Label
        {
            Text = title, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 10, 3, 3),
        }, null);

    protected void AddText(string label, string value, Action<string> set, bool multiline = false)
    {
        var box = new TextBox { Text = value, Width = 300, Multiline = multiline, Height = multiline ? 90 : 24,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, AcceptsReturn = multiline };
        // Text is only trimmed and never invalid, so an empty box is written as empty.
        Add(box, label, () => box.Text.Trim(), v => set((string)v!), "");
    }

    protected void AddNumber(string label, double value, Action<double> set, Func<double, bool> valid, string hint)
    {
        // Shown with at most three decimals, e.g. 1.23456 as 1.235, and OK writes that rounded
        // value back even if untouched.
        var box = NumberBox(value.ToString("0.###"));
        Add(box, label, () => NumberInput.TryParse(box.Text, out var v) && valid(v) ? v : CellInput.Invalid,
            v => set((double)v!), hint);
    }

    protected void AddInteger(string label, int value, Action<int> set, Func<int, bool> valid, string hint)
    {
        var box = NumberBox(value.ToString());
        Add(box, label, () => NumberInput.TryParseInt(box.Text, out var v) && valid(v) ? v : CellInput.Invalid,
            v => set((int)v!), hint);
    }

    protected void AddCheck(string text, bool value, Action<bool> set)
    {
        var box = new CheckBox { Text = text, Checked = value, AutoSize = true };
        // The checkbox carries its own text, so the label cell is empty.
        Add(box, "", () => box.Checked, v => set((bool)v!), "");
    }

    /// <summary>いまの値が選択肢に無ければ先頭を選ぶ。</summary>
    protected void AddChoice<TValue>(string label, IEnumerable<(string Text, TValue Value)> choices, TValue value,
        Action<TValue> set)
    {
        var list = choices.ToList();
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        box.Items.AddRange(list.Select(c => (object)c.Text).ToArray());
        // A value not in the list gives -1, which becomes 0, the first choice. The list must not
        // be empty or this throws.
        box.SelectedIndex = Math.Max(0, list.FindIndex(c => EqualityComparer<TValue>.Default.Equals(c.Value, value)));
        Add(box, label, () => list[box.SelectedIndex].Value, v => set((TValue)v!), "");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Every field is read before any is written, so a bad field leaves the project untouched.
        if (DialogResult == DialogResult.OK)
        {
            var values = _fields.Select(f => f.Read()).ToList();
            // Only the first field that does not read is reported; the others stay as typed.
            int bad = values.IndexOf(CellInput.Invalid);
            if (bad >= 0)
            {
                // The label's trailing colon is dropped before it is quoted in the message.
                MessageBox.Show(this, $"「{_fields[bad].Label.TrimEnd(':')}」：{_fields[bad].Hint}", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _fields[bad].Control.Focus();
                e.Cancel = true;
                return;
            }
            // Setters run in the order the fields were added.
            for (int i = 0; i < _fields.Count; i++) _fields[i].Set(values[i]);
        }
        base.OnFormClosing(e);
    }

    private static TextBox NumberBox(string text) => new() { Text = text, Width = 90, TextAlign = HorizontalAlignment.Right };

    private void Add(Control control, string label, Func<object?> read, Action<object?> set, string hint)
    {
        Place(control, label);
        _fields.Add(new Field(control, label, read, set, hint));
    }

    private void Place(Control control, string? label)
    {
        // Each placed item takes the next row of the current column pair.
        int row = _row++;
        if (label is null)
        {
            _layout.Controls.Add(control, _column, row);
            // A section title spans the label and control columns of its pair.
            _layout.SetColumnSpan(control, 2);
            return;
        }
        // Later column pairs keep a gap from the controls on their left.
        _layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(_column > 0 ? 24 : 3, 6, 8, 3) }, _column, row);
        _layout.Controls.Add(control, _column + 1, row);
    }
}
