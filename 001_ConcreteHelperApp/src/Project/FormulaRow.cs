namespace ConcreteHelper.App.Project;

/// <summary>式表示の表 1 行。式を 1 本添える。</summary>
/// <param name="Floor">階。小計行・合計行では対象名。</param>
/// <param name="Kind">部位。</param>
/// <param name="Name">名称。増減行は工種名が入る。</param>
/// <param name="Type">仕様・等級。</param>
/// <param name="Expression">式。小計行には立てない。</param>
/// <param name="Value">式の値。小計行では行の合計。</param>
/// <param name="Subtotal">小計行か合計行。</param>
public sealed record FormulaRow(
    string Floor,
    string Kind,
    string Name,
    string Type,
    string Expression,
    double Value,
    bool Subtotal);
