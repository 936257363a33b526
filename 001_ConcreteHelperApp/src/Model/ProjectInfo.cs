namespace ConcreteHelper.App.Model;

public sealed class ProjectInfo
{
    public string Name { get; set; } = "";
    public string Site { get; set; } = "";
    public string Author { get; set; } = "";
    public string Memo { get; set; } = "";
}
