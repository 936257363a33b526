/*
 * Lists every rebar spot placed on the project's members in a read-only grid and keeps the grid's
 * selection in step with the drawing. Reload rebuilds all rows from the project each time, tagging
 * each row with its (member, spot) pair, and that tag is what selection, removal and reveal read
 * back. Selection runs both ways: grid changes raise SpotSelected, while the host calls SelectSpot
 * or Refresh to mirror a selection made on the drawing, with _syncing keeping each direction from
 * echoing into the other. Removal edits the members' spot lists directly, marks the project dirty,
 * reloads and then notifies the host.
 */
using System.Drawing;
using System.Windows.Forms;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Dialogs;

/// <summary>補強筋の一覧。
/// どの階・部分のどこに何筋あるかを一枚の表で見渡せ、行を選ぶと図面上の印が強調表示される。
/// 数量は保存せず、その場で計算する（正解は一つ＝RebarEngine）。
/// </summary>
public sealed class RebarSpotListDialog : DpiAwareForm
{
    /// <summary>
    /// These indexes must match the order of the Columns.Add calls in the constructor.
    /// </summary>
    private const int ColFloor = 0, ColKind = 1, ColMember = 2, ColSpot = 3,
        ColSize = 4, ColBars = 5, ColLength = 6, ColMass = 7, ColPage = 8;

    private readonly ConcreteProject _project;
    private readonly RebarCalculator _rebar;
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        ReadOnly = true,
        RowHeadersVisible = false,
        MultiSelect = true,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        BackgroundColor = SystemColors.Window,
    };
    private readonly Label _total = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new Padding(8, 8, 8, 6),
        ForeColor = SystemColors.GrayText,
    };
    /// <summary>
    /// Set while selection is being reported or changed in code, so SelectionChanged raised by
    /// ClearSelection or row.Selected inside SelectSpot is not sent back to the host, and a
    /// SelectSpot call made from a SpotSelected handler returns at once.
    /// </summary>
    private bool _syncing;

    /// <summary>行を選んだとき、または選択が外れたとき。null はどちらも外れたことを表す。</summary>
    public event Action<Member?, RebarSpot?>? SpotSelected;

    /// <summary>行を消したとき。開いている図面を引き直してもらう。</summary>
    public event Action? SpotsRemoved;

    /// <summary>「図面で表示」ボタン。</summary>
    public event Action<Member>? RevealRequested;

    public RebarSpotListDialog(ConcreteProject project, RebarCalculator rebar)
    {
        _project = project;
        _rebar = rebar;

        Text = "補強筋の一覧";
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        ClientSize = new Size(820, 420);
        MinimumSize = new Size(640, 300);
        AppIcon.Apply(this);

        _grid.Columns.Add(TextCol("階", 70));
        _grid.Columns.Add(TextCol("部位", 80));
        _grid.Columns.Add(TextCol("部材", 110));
        _grid.Columns.Add(TextCol("補強筋", 130));
        _grid.Columns.Add(TextCol("呼び名", 70));
        _grid.Columns.Add(NumberCol("本数", 60));
        _grid.Columns.Add(NumberCol("1 本の長さ (mm)", 110));
        _grid.Columns.Add(NumberCol("質量 (kg)", 90));
        _grid.Columns.Add(TextCol("図面・ページ", 150));

        var remove = new Button { Text = "選択を削除", Width = 110 };
        remove.Click += (_, _) => RemoveSelected();
        var reveal = new Button { Text = "図面で表示", Width = 110 };
        reveal.Click += (_, _) => Reveal();
        var close = new Button { Text = "閉じる", Width = 88 };
        close.Click += (_, _) => Close();

        _grid.SelectionChanged += (_, _) =>
        {
            if (_syncing) return;
            _syncing = true;
            try
            {
                // Both checks are needed: after ClearSelection a current row can remain without
                // being selected, and that case must report null, null.
                if (_grid.CurrentRow?.Tag is ValueTuple<Member, RebarSpot> { Item1: { } m, Item2: { } s }
                    && _grid.CurrentRow.Selected)
                    SpotSelected?.Invoke(m, s);
                else
                    SpotSelected?.Invoke(null, null);
            }
            finally { _syncing = false; }
        };
        _grid.KeyDown += (_, e) =>
        {
            // Delete goes through the same confirmation as the button; Handled keeps the grid from
            // also acting on the key.
            if (e.KeyCode != Keys.Delete) return;
            RemoveSelected();
            e.Handled = true;
        };
        _grid.CellDoubleClick += (_, e) =>
        {
            // RowIndex is -1 for the header row, so double-clicking a header does nothing.
            if (e.RowIndex >= 0) Reveal();
        };

        Reload();

        // The Fill grid is added first so that docking, which lays out later-added controls first,
        // leaves it only the space not taken by the top label and the button row.
        Controls.Add(_grid);
        Controls.Add(_total);
        Controls.Add(DialogButtons.Row([remove, reveal], close));
        CancelButton = close;
    }

    private static DataGridViewTextBoxColumn TextCol(string header, int width) => new()
    {
        HeaderText = header,
        Width = width,
    };

    private static DataGridViewTextBoxColumn NumberCol(string header, int width) => new()
    {
        HeaderText = header,
        Width = width,
        DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
    };

    /// <summary>選ばれている補強筋を、一覧の中でも選んだ状態にする。</summary>
    public void SelectSpot(RebarSpot? spot)
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            _grid.ClearSelection();
            // A null spot only clears the selection; finally still resets _syncing.
            if (spot is null) return;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Tag is ValueTuple<Member, RebarSpot> { Item1: { } } handle && ReferenceEquals(handle.Item2, spot))
                {
                    row.Selected = true;
                    // Setting CurrentCell makes this the row that Reveal reads and scrolls it into
                    // view.
                    _grid.CurrentCell = row.Cells[ColMember];
                    break;
                }
            }
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Reload clears every row and with it the selection, so the given spot is found again by
    /// reference afterwards.
    /// </summary>
    public void Refresh(RebarSpot? selected)
    {
        Reload();
        SelectSpot(selected);
    }

    private void Reload()
    {
        _grid.Rows.Clear();
        double total = 0;
        int count = 0;

        // Floors or kinds that cannot be found sort last through int.MaxValue; ties fall back to
        // the member's own Order.
        var members = _project.Members
            .Where(m => m.RebarSpots.Count > 0)
            .OrderBy(FloorOrder).ThenBy(KindOrder).ThenBy(m => m.Order);
        foreach (var member in members)
        {
            string floor = _project.FindFloor(member.FloorId)?.Name ?? "（不明）";
            string kind = _project.FindKind(member.KindId)?.Name ?? "（不明）";
            string page = PageOf(member);
            // The bar count shown is BarsPerSpot times the member count, with a count below 1
            // treated as 1: 4 bars per spot on a member of Count 3 shows 12, and on Count 0 shows
            // 4.
            int memberCount = Math.Max(1, member.Count);
            // Spots whose kind has been deleted sort after all others.
            foreach (var spot in member.RebarSpots.OrderBy(s => _project.FindRebarSpotKind(s.KindId)?.Order ?? int.MaxValue))
            {
                var spotKind = _project.FindRebarSpotKind(spot.KindId);
                double mass = MassOf(member, spotKind);
                int index = _grid.Rows.Add(
                    floor, kind, member.Name,
                    spotKind?.Name ?? "（種類が消えています）",
                    spotKind?.Size ?? "",
                    spotKind is null ? "" : (spotKind.BarsPerSpot * memberCount).ToString(),
                    spotKind is null ? "" : spotKind.LengthMm.ToString("0.#"),
                    spotKind is null ? "" : mass.ToString("0.000"),
                    page);
                var row = _grid.Rows[index];
                // The tag is the only link from a row back to the model.
                row.Tag = (member, spot);
                // A missing kind greys the row and leaves its number cells blank; otherwise the
                // spot cell's selection colour is the kind's colour.
                if (spotKind is null)
                    row.DefaultCellStyle.ForeColor = SystemColors.GrayText;
                else
                    row.Cells[ColSpot].Style.SelectionBackColor = spotKind.Color;
                // A spot with a missing kind adds 0 kg but is still counted.
                total += mass;
                count++;
            }
        }

        _total.Text = count == 0
            ? "置いた補強筋はまだありません。ツールバーの「補強筋」から図面に置けます。"
            : $"{count} か所　合計 {total:0.000} kg　（行を選んで「選択を削除」または Delete キーで外せます）";
    }

    /// <summary>積算で数える断面は、印を置いた部材のもの（厚さ 0・高さ 0）。</summary>
    private double MassOf(Member member, RebarSpotKind? kind)
    {
        if (kind is null) return 0;
        // Mass comes from RebarEngine for one spot of this kind on a shape built from the member's
        // part and Count, so the list uses the engine's calculation instead of a stored figure.
        var shape = new RebarShape(_rebar.PartOf(member), Count: member.Count);
        return RebarEngine.TotalMassKg(RebarEngine.Spots(shape, new[] { new RebarSpotCount(kind.ToType(), 1) }));
    }

    private int FloorOrder(Member member) => _project.FindFloor(member.FloorId)?.Order ?? int.MaxValue;
    private int KindOrder(Member member) => _project.FindKind(member.KindId)?.Priority ?? int.MaxValue;

    private string PageOf(Member member)
    {
        var doc = _project.Drawings.FirstOrDefault(d => d.Id == member.DrawingId);
        // PageIndex is zero-based, so index 0 shows as page 1; a member whose drawing is not found
        // gets an empty cell.
        return doc is null ? "" : $"{doc.DisplayName} / {member.PageIndex + 1} ページ";
    }

    private void RemoveSelected()
    {
        // The pairs are collected before anything changes, because Reload clears the rows they
        // come from; rows without a pair tag are dropped.
        var targets = _grid.SelectedRows.Cast<DataGridViewRow>()
            .Select(r => r.Tag)
            .OfType<ValueTuple<Member, RebarSpot>>()
            .ToList();
        if (targets.Count == 0) return;
        if (MessageBox.Show(this, $"選んだ補強筋 {targets.Count} か所を削除します。よろしいですか。",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        // Spots are removed by reference from each member's own list.
        foreach (var (member, spot) in targets)
            member.RebarSpots.Remove(spot);
        _project.MarkDirty();
        Reload();
        // The highlight is cleared before SpotsRemoved so the redrawn drawing no longer points at
        // a removed spot.
        SpotSelected?.Invoke(null, null);
        SpotsRemoved?.Invoke();
    }

    private void Reveal()
    {
        // Only the member is sent; the row must still hold a non-null spot.
        if (_grid.CurrentRow?.Tag is not ValueTuple<Member, RebarSpot> { Item1: { } member, Item2: not null }) return;
        RevealRequested?.Invoke(member);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // 選びっぱなしにしないよう、閉じるときに印の強調も戻す。
        SpotSelected?.Invoke(null, null);
        base.OnFormClosed(e);
    }
}
