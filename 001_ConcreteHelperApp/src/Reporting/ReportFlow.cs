/*
 * Defines a report part's title and orientation, and the kinds of items that flow through a report
 * layout.
 */
namespace ConcreteHelper.App.Reporting;

/// <summary>
/// 帳票の見た目を表す部品。
/// </summary>
public interface IReportPart
{
    string Title { get; }

    /// <summary>横向きで組むか。</summary>
    bool Landscape { get; }
}

public enum FlowItemKind
{
    Text,

    Rule,

    /// <summary>列名の行。</summary>
    TableHeader,

    /// <summary>列に分けた行。</summary>
    Cells,

    Spacer,

    Custom,
}
