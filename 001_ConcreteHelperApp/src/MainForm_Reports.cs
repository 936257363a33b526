/*
 * Builds the bottom tab strip (a page-totals label and two read-only tables) and refills it from
 * the project through QuantityExport rows and the calculator. It also copies a report or a formula
 * to the clipboard, and opens the report dialog. BuildBottomTabs adds the controls once, and
 * RefreshBottomTabs then rewrites their contents. Every table is rebuilt from a list of string
 * rows whose first row is the header. When there is nothing to copy, the copy actions show a hint
 * through SetHint and leave the clipboard alone.
 */
using ConcreteHelper.App.Project;
using ConcreteHelper.App.Reporting;

namespace ConcreteHelper.App;

// MainForm のうち下の集計タブ、数量表と計算式のコピー、帳票ダイアログを担う部分。
public sealed partial class MainForm
{
    private readonly Label _pageTotals = new() { Dock = DockStyle.Fill, Padding = new Padding(8), Font = new Font("Yu Gothic UI", 10.5f) };
    private readonly DataGridView _summaryGrid = TableGrid();
    private readonly DataGridView _membersGrid = TableGrid();
    /// <summary>
    /// Static and created lazily from the font of the first grid that shows a totals row; every
    /// grid reuses it afterwards.
    /// </summary>
    private static Font? _boldCells;

    private void BuildBottomTabs()
    {
        // Tab order is このページ, then the summary table, then the members table, with the table
        // titles taken from QuantityExport.Title.
        foreach (var (title, view) in new (string, Control)[] { ("このページ", _pageTotals),
            (QuantityExport.Title(ReportKind.Summary), _summaryGrid), (QuantityExport.Title(ReportKind.Members), _membersGrid) })
        {
            var tab = new TabPage(title);
            tab.Controls.Add(view);
            _bottomTabs.TabPages.Add(tab);
        }
    }

    /// <summary>Refills the page totals and both tables from the project (RefreshAll calls it after every change).</summary>
    private void RefreshBottomTabs()
    {
        // PageIndex is zero-based, so the first page reads "1 ページ目"; volume shows three decimals
        // and formwork two.
        _pageTotals.Text = Current is null
            ? "図面がありません。ファイル > PDFを開く で図面を読み込んでください。"
            : $"{Current.DisplayName}  {_canvas.PageIndex + 1} ページ目" + Environment.NewLine
              + $"コンクリート（正味）: {_calculator.PageNetM3(Current, _canvas.PageIndex):0.000} m³"
              + $"　　型枠: {_calculator.PageFormworkM2(Current, _canvas.PageIndex):0.00} m²";
        // Both grids are rebuilt in full on every call, columns included.
        FillGrid(_summaryGrid, QuantityExport.Rows(ReportKind.Summary, _project, _calculator));
        FillGrid(_membersGrid, QuantityExport.Rows(ReportKind.Members, _project, _calculator));
    }

    private static DataGridView TableGrid() => new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false, BackgroundColor = SystemColors.Window,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
    };

    /// <summary>Shows table rows (row 0 = the header) in a grid; numbers right-aligned, totals in bold.</summary>
    private static void FillGrid(DataGridView grid, List<string[]> rows)
    {
        // Suspending layout stops the grid from laying out again for each column and row added
        // below.
        grid.SuspendLayout();
        grid.Rows.Clear();
        grid.Columns.Clear();
        // The list must hold at least the header row; an empty list would throw here.
        foreach (var header in rows[0])
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var cells in rows.Skip(1))
        {
            // Rows.Add takes object values and returns the new row's index, which is used to fetch
            // the row for styling.
            var row = grid.Rows[grid.Rows.Add(cells.Cast<object>().ToArray())];
            for (int i = 0; i < cells.Length; i++)
                if (double.TryParse(cells[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                    row.Cells[i].Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            // A row is bold when its first cell is exactly 合計 or 全階, or ends with a space and 計
            // (for example "1階 計").
            if (cells[0] is "合計" or "全階" || cells[0].EndsWith(" 計", StringComparison.Ordinal))
                row.DefaultCellStyle.Font = _boldCells ??= new Font(grid.Font, FontStyle.Bold);
        }
        grid.ResumeLayout();
    }

    /// <summary>ファイル > 出力: a table as tab-separated text, ready to paste into a spreadsheet.</summary>
    private void CopyReport(ReportKind kind)
    {
        // Count 1 means the header alone, so the clipboard is left untouched and only a hint is
        // shown.
        if (QuantityExport.Rows(kind, _project, _calculator).Count <= 1)
        {
            SetHint($"{QuantityExport.Title(kind)}: コピーする行がありません");
            return;
        }
        // The tab separator makes a spreadsheet paste split each row into columns.
        Clipboard.SetText(QuantityExport.Build(kind, _project, _calculator, "\t"));
        SetHint($"{QuantityExport.Title(kind)}をクリップボードにコピーしました（表計算ソフトへ貼り付けられます）");
    }

    /// <summary>積算ヘルパーの計算式としてコピー: per floor and kind, or per member.</summary>
    private void CopyFormula(FormulaTarget target, bool perMember)
    {
        // perMember lists every project member; otherwise the text totals per floor and kind.
        var text = perMember
            ? FormulaExport.Members(_project.Members, _project, _calculator, target, true)
            : FormulaExport.Summary(_project, _calculator, target);
        // An empty string means no quantity for this target, so nothing is copied.
        if (text.Length == 0)
        {
            SetHint($"{FormulaExport.Title(target)}: コピーする数量がありません");
            return;
        }
        Clipboard.SetText(text);
        SetHint($"{FormulaExport.Title(target)}の計算式をクリップボードにコピーしました");
    }

    private void ShowReports()
    {
        using var dialog = new ReportDialog(_project, _calculator, _license);
        dialog.ShowDialog(this);
    }
}
