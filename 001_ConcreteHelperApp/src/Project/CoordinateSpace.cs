/*
 * Pairs a document identifier with a page number, with negative pages marking building space.
 */
namespace ConcreteHelper.App.Project;
public readonly record struct CoordinateSpace(Guid Doc, int Page) {
    public static CoordinateSpace Building => new(Guid.Empty, -1);
    /// <summary>
    /// Any negative page counts as building space, not only Building's -1.
    /// </summary>
    public bool IsBuilding => Page < 0;
}
