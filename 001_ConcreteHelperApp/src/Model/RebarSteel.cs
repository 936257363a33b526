namespace ConcreteHelper.App.Model;

public sealed class RebarSteel
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int Order { get; set; }
    public static List<RebarSteel> Defaults() => [new RebarSteel { Name = "SD295" }];
}
