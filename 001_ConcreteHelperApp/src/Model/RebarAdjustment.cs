namespace ConcreteHelper.App.Model;

public sealed class RebarAdjustment
{
    public string Name { get; set; } = "";
    public string Size { get; set; } = "";
    public double MassKg { get; set; }
    public string Memo { get; set; } = "";
    public Guid FloorId { get; set; }
    public Guid KindId { get; set; }
    public int Order { get; set; }
}
