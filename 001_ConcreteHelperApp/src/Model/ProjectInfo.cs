namespace ConcreteHelper.App.Model;

/// <summary>物件情報（名称・現場・作成者・メモ）。帳票の表紙に出る。</summary>
public sealed class ProjectInfo
{
    /// <summary>
    /// An empty name lets the project fall back to its file or drawing name in the title bar.
    /// </summary>
    public string Name { get; set; } = "";
    public string Site { get; set; } = "";
    public string Author { get; set; } = "";
    public string Memo { get; set; } = "";
}
