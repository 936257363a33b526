/*
 * Enumerations for band alignment, level basis and member shape kinds.
 */
namespace ConcreteHelper.App.Model;

public enum BandAlign
{
    Center,
    Right,
    Left,
}

public enum LevelBasis
{
    Bottom,
    Top,
}

public enum ShapeKind
{
    Rectangle,
    Polygon,
    Band,
    Circle,
    DirectArea,
}
