/*
 * The three kinds that WallJunctions.Find assigns by arm count.
 */
namespace ConcreteHelper.Quantity;

public enum WallJunctionKind
{
    Corner,
    Tee,
    Cross,
}
