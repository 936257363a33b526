/*
 * Enumerations that classify rebar entries by structural part, top or bottom face, role within the
 * member, and zone along the member.
 */
namespace ConcreteHelper.Quantity;

public enum RebarPart
{
    Column,
    Wall,
    Slab,
    Footing,
    Beam,
    Other,
}

public enum RebarFace
{
    None,
    Top,
    Bottom,
}

public enum RebarRole
{
    Main,
    Shear,
    Waist,
    Spacer,
    Vertical,
    Horizontal,
    ShortSpan,
    LongSpan,
    OpeningVertical,
    OpeningHorizontal,
    OpeningDiagonal,
    WallJunction,
    WallEndVertical,
    WallEndHorizontal,
    Spot,
    OpeningDeduction,
}

public enum RebarZone
{
    All,
    End,
    Center,
}
