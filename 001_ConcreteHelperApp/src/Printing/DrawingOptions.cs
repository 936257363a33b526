/*
 * Options for which drawing pages to output and how members are coloured.
 */
namespace ConcreteHelper.App.Printing;

public enum DrawingRange
{
    CurrentPage,
    PagesWithMembers,
    CurrentDrawing,
}

public enum DrawingColorBy
{
    /// <summary>部材の種類で色分けする。</summary>
    Kind,

    /// <summary>打設範囲ごとに色を変える。</summary>
    PourZone,
}
