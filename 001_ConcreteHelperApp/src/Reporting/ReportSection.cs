/*
 * Holds the data that reports are drawn from: table sections made of columns and rows, flow
 * sections of items that mix text, cells and drawn figures, and cover details with totals.
 * ReportSection and FlowSection both implement IReportPart, the part type that ReportDialog
 * collects and passes to ReportDocument and ExcelExport. The types only hold values, and because
 * Rows and Items have getters only, their lists are filled with Add after the object is created.
 */
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Reporting;

/// <summary>帳票の 1 列。</summary>
public sealed class ReportColumn
{
    public required string Header { get; init; }

    /// <summary>列の幅を決める相対値。</summary>
    public required float Weight { get; init; }

    /// <summary>数値・数量の列は右揃え。</summary>
    public bool Right { get; init; }

    /// <summary>長い文字列は折り返して入れる。</summary>
    public bool Wrap { get; init; }
}

/// <summary>帳票の 1 行。</summary>
public sealed class ReportRow
{
    /// <summary>
    /// Cells is not required and has no default, so a row created without it holds null, while Text
    /// defaults to empty.
    /// </summary>
    public string[] Cells { get; init; }

    /// <summary>行全体に書く文字。</summary>
    public string Text { get; init; } = "";

    public bool Bold { get; init; }

    /// <summary>小さい字で書く。</summary>
    public bool Small { get; init; }

    /// <summary>字下げの段。</summary>
    public int Indent { get; init; }

    /// <summary>行の背景を塗る。</summary>
    public bool Shade { get; init; }
}

/// <summary>表の帳票。</summary>
public sealed class ReportSection : IReportPart
{
    public required string Title { get; init; }

    /// <summary>横向きに組む</summary>
    public bool Landscape { get; init; }

    /// <summary>本文より小さく書く</summary>
    public bool SmallFont { get; init; }

    /// <summary>ページをまたぐとき、各ページの先頭に繰り返す行数</summary>
    public int RepeatRowCount { get; init; }

    /// <summary>
    /// Each ReportColumn sets one column's header, relative weight, alignment and wrapping.
    /// </summary>
    public required ReportColumn[] Columns { get; init; }

    /// <summary>
    /// Getter-only, so rows are appended with Rows.Add instead of being set in the initializer.
    /// </summary>
    public List<ReportRow> Rows { get; } = [];
}

/// <summary>図と文が並ぶ帳票の 1 項目。</summary>
public sealed class FlowItem
{
    public FlowItemKind Kind { get; init; }

    public string[] Cells { get; init; }

    /// <summary>
    /// Cells and Columns are optional and hold null unless they are set.
    /// </summary>
    public ReportColumn[] Columns { get; init; }

    public bool Bold { get; init; }
    public bool Mono { get; init; }
    public bool Small { get; init; }
    public int Indent { get; init; }
    public bool Shade { get; init; }

    public int KeepWithNext { get; init; }

    /// <summary>項目の高さ</summary>
    public int Height { get; init; } = 17;

    public string Text { get; init; } = "";

    /// <summary>
    /// Gets the Graphics and a rectangle to draw in; null when the item has nothing to draw.
    /// </summary>
    public Action<Graphics, RectangleF>? Draw { get; init; }
}

/// <summary>図と文が並ぶ帳票の 1 区画</summary>
public sealed class FlowSection : IReportPart
{
    public required string Title { get; init; }

    public bool Landscape { get; init; }

    /// <summary>
    /// Getter-only like Rows, so items are appended after construction.
    /// </summary>
    public List<FlowItem> Items { get; } = [];
}

/// <summary>
/// 表紙に載せる物件の情報と合計。
/// </summary>
public sealed class CoverInfo
{
    /// <summary>
    /// Every text field has a default, so a cover built with only totals still has a title and
    /// empty strings, never null.
    /// </summary>
    public string Title { get; init; } = "躯体数量集計書";
    public string ProjectName { get; init; } = "";
    public string Site { get; init; } = "";
    public string Author { get; init; } = "";
    public string Date { get; init; } = "";
    public string Memo { get; init; } = "";

    public double TotalM3 { get; init; }
    public double TotalM2 { get; init; }
}
