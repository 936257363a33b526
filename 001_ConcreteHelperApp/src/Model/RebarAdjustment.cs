/*
 * A manual rebar mass adjustment in kg whose sign adds or removes mass; it is tied to a floor and
 * a kind by Id and sorted by Order.
 */
namespace ConcreteHelper.App.Model;

/// <summary>
/// 鉄筋数量の増減。質量（kg）を直接入力し、符号でマイナス増減を行う。
/// </summary>
public sealed class RebarAdjustment
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>径（D13 など）。径別の集計に使う。</summary>
    public string Size { get; set; } = "";
    public double MassKg { get; set; }
    public string Formula { get; set; } = "";
    public string Memo { get; set; } = "";
    public Guid FloorId { get; set; }
    public Guid KindId { get; set; }
    public int Order { get; set; }

    /// <summary>
    /// The format shows an explicit sign and at most three decimals: 12.5 gives "+12.5", -3 gives
    /// "-3", 0 gives "0", 1.23456 gives "+1.235".
    /// </summary>
    public override string ToString() => $"{Name}  {MassKg:+0.###;-0.###;0} kg";
}
