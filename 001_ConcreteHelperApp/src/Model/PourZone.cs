namespace ConcreteHelper.App.Model;

public sealed class PourZone
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTime? Date { get; set; }
    public int Order { get; set; }
    public static List<PourZone> Defaults() => [];
}
