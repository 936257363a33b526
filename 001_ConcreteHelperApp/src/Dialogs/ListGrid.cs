using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Dialogs;

/// <summary>
/// 設定の一覧（階・種別・区画…）を表で編集する部品。行の追加・削除・並べ替えができる。
/// 欄の文字は OK のときにまとめて読み、全部読めたときだけ項目へ書く。
/// </summary>
public sealed class ListGrid<T> : UserControl where T : class
{
    /// <summary>Read returns CellInput.Invalid for a cell that does not parse; a column without Read is display only.</summary>
    private sealed record Column(string Header, Func<T, object?> Get, Func<object?, object?>? Read,
        Action<T, object?>? Set, string Hint);

    /// <summary>
    /// No placeholder row, so every row holds an item in its Tag; rows are added only with the Add
    /// button.
    /// </summary>
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersWidth = 24, MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.CellSelect, EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
        BackgroundColor = SystemColors.Window,
    };
    private readonly FlowLayoutPanel _buttons = new()
    {
        Dock = DockStyle.Right, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
    };
    private readonly List<Column> _columns = [];
    private readonly List<T> _items;
    private readonly Func<T> _create;

    /// <summary>これより少ない行では OK にしない（既定の種別が無くなるのを防ぐ）。</summary>
    public int MinimumCount { get; set; }

    public ListGrid(IEnumerable<T> items, Func<T> create)
    {
        // Only kept here; rows are made in OnLoad once all columns exist.
        _items = items.ToList();
        _create = create;
        AddButton("追加(&A)", () => AddRow(_create(), true));
        // Removing a row drops its item from the grid only; the target loses it at ApplyTo.
        AddButton("削除(&D)", () => { if (_grid.CurrentRow is { } r) _grid.Rows.Remove(r); });
        AddButton("上へ(&U)", () => MoveRow(-1));
        AddButton("下へ(&N)", () => MoveRow(1));
        // Bad cell values raise no dialog here; Verify reports them on OK.
        _grid.DataError += (_, e) => e.ThrowException = false;
        // Colour cells show their colour and no text; a click opens the colour picker.
        _grid.CellFormatting += (_, e) =>
        {
            if (e.Value is not Color color) return;
            // The selection colour is set too, so a selected cell still shows its colour.
            e.CellStyle.BackColor = e.CellStyle.SelectionBackColor = color;
            e.Value = "";
            e.FormattingApplied = true;
        };
        _grid.CellClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) Pick(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex]); };
        _grid.KeyDown += (_, e) =>
        {
            // Only read-only cells (choice and colour columns) open a picker from F4 or Space;
            // other cells keep normal keys.
            if (e.KeyCode is not (Keys.F4 or Keys.Space) || _grid.CurrentCell is not { ReadOnly: true } cell) return;
            Pick(cell);
            e.Handled = true;
        };
        Controls.Add(_grid);
        Controls.Add(_buttons);
    }

    /// <summary>行の項目に対する操作（配筋の行の編集など）をボタンで足す。</summary>
    public void AddAction(string text, Action<T> action) => AddButton(text, () =>
    {
        if (_grid.CurrentRow is not { Tag: T item } row) return;
        action(item);
        // Only display columns are refreshed, so text typed but not yet read in editable cells
        // stays.
        Fill(row, item, readOnlyOnly: true);
    });

    public void AddText(string header, Func<T, string> get, Action<T, string> set, bool required = true, int width = 140)
        => Add(new DataGridViewTextBoxColumn(), width, new Column(header, get,
            c => Convert.ToString(c)?.Trim() is { } s && (s.Length > 0 || !required) ? s : CellInput.Invalid,
            (x, v) => set(x, (string)v!), "入力してください。"));

    public void AddNumber(string header, Func<T, double> get, Action<T, double> set, Func<double, bool>? valid = null,
        string hint = "数値を入力してください。", int width = 90)
        => Add(Numeric(), width, new Column(header, x => Format(get(x)),
            c => NumberInput.TryParse(Convert.ToString(c) ?? "", out var v) && (valid?.Invoke(v) ?? true) ? v : CellInput.Invalid,
            (x, v) => set(x, (double)v!), hint));

    /// <summary>空欄は null（未設定）。</summary>
    public void AddOptionalNumber(string header, Func<T, double?> get, Action<T, double?> set, Func<double, bool> valid,
        string hint, int width = 90)
        => Add(Numeric(), width, new Column(header, x => get(x) is { } v ? Format(v) : "",
            c => (Convert.ToString(c) ?? "").Trim().Length == 0 ? null
                : NumberInput.TryParse(Convert.ToString(c) ?? "", out var v) && valid(v) ? v : CellInput.Invalid,
            (x, v) => set(x, (double?)v), hint));

    public void AddInteger(string header, Func<T, int> get, Action<T, int> set, Func<int, bool> valid, string hint,
        int width = 70)
        => Add(Numeric(), width, new Column(header, x => get(x).ToString(),
            c => NumberInput.TryParseInt(Convert.ToString(c) ?? "", out var v) && valid(v) ? v : CellInput.Invalid,
            (x, v) => set(x, (int)v!), hint));

    /// <summary>
    /// 数値か式（EstimateFormula の式）。式で入れたときは、その式を値の横に残す。
    /// </summary>
    public void AddAmount(string header, Func<T, double> get, Func<T, string> formula, Action<T, double, string> set,
        int width = 110)
        => Add(Numeric(), width, new Column(header, x => formula(x).Length > 0 ? formula(x) : Format(get(x)),
            c =>
            {
                string text = (Convert.ToString(c) ?? "").Trim();
                if (!Formula.TryEvaluate(text, out var v, out _)) return CellInput.Invalid;
                // A plain number keeps no formula, as in the member dialog.
                return (v, text.Length > 0 && !NumberInput.TryParse(text, out _) ? text : "");
            },
            (x, v) => { var (value, text) = ((double, string))v!; set(x, value, text); },
            "数値か式（例 1.2*3+0.5）を入力してください。"));

    public void AddCheck(string header, Func<T, bool> get, Action<T, bool> set, int width = 70)
        => Add(new DataGridViewCheckBoxColumn(), width, new Column(header, x => get(x), c => c is true,
            (x, v) => set(x, (bool)v!), ""));

    /// <summary>選択肢の欄。いまの値が選択肢に無ければ、先頭を選んだことになる。</summary>
    public void AddChoice<TValue>(string header, IEnumerable<(string Text, TValue Value)> choices, Func<T, TValue> get,
        Action<T, TValue> set, int width = 120)
    {
        var list = choices.ToList();
        // The cell is read-only and a click opens the choices as a menu, which behaves the same
        // under every runtime where the grid's own drop-down editing does not.
        var column = new DataGridViewComboBoxColumn { ReadOnly = true, FlatStyle = FlatStyle.Flat, Tag = list.Select(c => c.Text).ToList() };
        column.Items.AddRange(list.Select(c => (object)c.Text).ToArray());
        Add(column, width, new Column(header,
            x => list.FirstOrDefault(c => EqualityComparer<TValue>.Default.Equals(c.Value, get(x))).Text ?? list[0].Text,
            c => list.FindIndex(x => x.Text == Convert.ToString(c)) is var i and >= 0 ? (object?)list[i].Value : CellInput.Invalid,
            (x, v) => set(x, (TValue)v!), "一覧から選んでください。"));
    }

    public void AddColor(string header, Func<T, Color> get, Action<T, Color> set)
        => Add(new DataGridViewTextBoxColumn { ReadOnly = true }, 50, new Column(header, x => get(x),
            c => c is Color color ? color : CellInput.Invalid, (x, v) => set(x, (Color)v!), ""));

    /// <summary>日付（2025/4/1 など）。空欄は未定。</summary>
    public void AddDate(string header, Func<T, DateTime?> get, Action<T, DateTime?> set)
        => Add(new DataGridViewTextBoxColumn(), 100, new Column(header, x => get(x) is { } d ? $"{d:yyyy/MM/dd}" : "",
            c => Formula.ToHalfWidth(Convert.ToString(c) ?? "").Trim() is var s && s.Length == 0 ? null
                : DateTime.TryParse(s, out var d) ? d.Date : CellInput.Invalid,
            (x, v) => set(x, (DateTime?)v), "日付（例 2025/04/01）を入力するか、空欄にしてください。"));

    /// <summary>表示だけの欄（行の操作のあとで書き直す）。</summary>
    public void AddLabel(string header, Func<T, string> get, int width = 240)
        => Add(new DataGridViewTextBoxColumn { ReadOnly = true }, width, new Column(header, get, null, null, ""));

    /// <summary>
    /// 全部の欄を読む。読めない欄があれば、その欄を選んで知らせ、false を返す（項目には書かない）。
    /// </summary>
    public bool Verify()
    {
        // Commits the cell being typed in, or its new text would not be read.
        _grid.EndEdit();
        // MinimumCount defaults to 0, which lets the list be emptied.
        if (_grid.Rows.Count < MinimumCount)
        {
            Warn($"少なくとも {MinimumCount} 行が必要です。");
            return false;
        }
        foreach (DataGridViewRow row in _grid.Rows)
            for (int i = 0; i < _columns.Count; i++)
            {
                // Display columns have no Read and are skipped; only the first bad cell is
                // reported.
                if (_columns[i].Read is not { } read || read(row.Cells[i].Value) != CellInput.Invalid) continue;
                // A grid on a hidden tab brings its tab forward, so the named cell is in view.
                if (Parent is TabPage { Parent: TabControl tabs } page) tabs.SelectedTab = page;
                _grid.CurrentCell = row.Cells[i];
                Warn($"{row.Index + 1} 行目の「{_columns[i].Header}」：{_columns[i].Hint}");
                return false;
            }
        return true;
    }

    /// <summary>Writes the rows into their items and puts them in target in the grid's order, numbered by order.</summary>
    public void ApplyTo(List<T> target, Action<T, int>? order)
    {
        // Cleared and refilled, so removed rows' items leave the list and new ones join it.
        target.Clear();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Every row got its item from Fill, since users cannot add rows directly.
            var item = (T)row.Tag;
            for (int i = 0; i < _columns.Count; i++)
                if (_columns[i] is { Read: { } read, Set: { } set }) set(item, read(row.Cells[i].Value));
            // Order is the 0-based position, e.g. the third row gets 2.
            order?.Invoke(item, target.Count);
            target.Add(item);
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Rows are filled once every column exists, that is after the owner's constructor.
        foreach (var item in _items) AddRow(item, false);
    }

    private void Add(DataGridViewColumn column, int width, Column spec)
    {
        column.HeaderText = spec.Header;
        column.Width = width;
        // Rows keep only the order set by Up and Down, which ApplyTo stores as Order.
        column.SortMode = DataGridViewColumnSortMode.NotSortable;
        _grid.Columns.Add(column);
        _columns.Add(spec);
    }

    private static DataGridViewTextBoxColumn Numeric() => new()
    {
        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight },
    };

    /// <summary>
    /// e.g. 2.5 shows "2.5" and 1.23456 shows "1.235".
    /// </summary>
    private static string Format(double value) => value.ToString("0.###");

    private void AddRow(T item, bool select)
    {
        int index = _grid.Rows.Add();
        Fill(_grid.Rows[index], item, readOnlyOnly: false);
        if (!select) return;
        _grid.CurrentCell = _grid.Rows[index].Cells[0];
        _grid.Focus();
    }

    private void Fill(DataGridViewRow row, T item, bool readOnlyOnly)
    {
        row.Tag = item;
        for (int i = 0; i < _columns.Count; i++)
            if (!readOnlyOnly || _columns[i].Read is null) row.Cells[i].Value = _columns[i].Get(item);
    }

    /// <summary>Rows swap their cell values and items, so typed but unread text moves with its row.</summary>
    private void MoveRow(int step)
    {
        if (_grid.CurrentCell is not { } cell) return;
        int a = cell.RowIndex, b = a + step;
        // Moving past the first or last row does nothing.
        if (b < 0 || b >= _grid.Rows.Count) return;
        // Commits the edit first, so the typed text moves with its row.
        _grid.EndEdit();
        var (ra, rb) = (_grid.Rows[a], _grid.Rows[b]);
        (ra.Tag, rb.Tag) = (rb.Tag, ra.Tag);
        for (int i = 0; i < _columns.Count; i++)
            (ra.Cells[i].Value, rb.Cells[i].Value) = (rb.Cells[i].Value, ra.Cells[i].Value);
        // The cursor follows the moved row.
        _grid.CurrentCell = rb.Cells[cell.ColumnIndex];
    }

    /// <summary>選択肢の欄なら選択肢のメニューを、色の欄なら色の選択を開く。</summary>
    private void Pick(DataGridViewCell cell)
    {
        if (cell.Value is Color color)
        {
            using var picker = new ColorDialog { Color = color, FullOpen = true };
            if (picker.ShowDialog(FindForm()) == DialogResult.OK) cell.Value = picker.Color;
            return;
        }
        if (cell.OwningColumn.Tag is not List<string> choices) return;
        var menu = new ContextMenuStrip();
        foreach (var text in choices)
            menu.Items.Add(new ToolStripMenuItem(text, null, (_, _) => cell.Value = text) { Checked = text == (string?)cell.Value });
        // Disposal waits for the current message, so the clicked item's handler still runs.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        var rect = _grid.GetCellDisplayRectangle(cell.ColumnIndex, cell.RowIndex, false);
        menu.Show(_grid, new Point(rect.Left, rect.Bottom));
    }

    private void AddButton(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(110, 0), Margin = new Padding(6, 3, 3, 3) };
        button.Click += (_, _) => click();
        _buttons.Controls.Add(button);
    }

    private void Warn(string message)
        => MessageBox.Show(FindForm(), message, FindForm()?.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}

/// <summary>The value a reader returns for input that does not parse.</summary>
internal static class CellInput
{
    /// <summary>
    /// Compared by reference; no parsed value can equal it.
    /// </summary>
    public static readonly object Invalid = new();
}
