/*
 * Two values that separate frame structures from wall-type structures.
 */
namespace ConcreteHelper.Quantity;

public enum StructureType
{
    Frame,
    WallType,
}
