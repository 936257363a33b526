using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Model;

public sealed class RebarTemplate
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid KindId { get; set; }
    public Guid SteelId { get; set; }
    public List<RebarLine> Lines { get; init; } = [];
    public bool NoJoint { get; set; }
    public int Order { get; set; }
    public static List<RebarTemplate> Defaults(IReadOnlyList<MemberKind> kinds) => [];
}
