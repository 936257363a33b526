namespace ConcreteHelper.App.Model;

public sealed class RebarSpot
{
    public Guid KindId { get; set; }
    public RebarSpot Clone() => (RebarSpot)MemberwiseClone();
}
