/*
 * One reinforcement mark: the Id of its kind and its point on the page.
 */
namespace ConcreteHelper.App.Model;

/// <summary>床・基礎に置いた補強筋の印 1 か所。</summary>
public sealed class RebarSpot
{
    public Guid KindId { get; set; }
    /// <summary>印の位置。PDF ポイント、ページ左上原点、Y 下向き。</summary>
    public PointF Point { get; set; }

    /// <summary>
    /// Both fields are value types, so the clone shares nothing with the original.
    /// </summary>
    public RebarSpot Clone() => new() { KindId = KindId, Point = Point };
}
