namespace ConcreteHelper.Quantity;

/// <summary>壁の中心線</summary>
public readonly record struct WallLine(Guid Id, double X1, double Y1, double X2, double Y2);

/// <summary>壁の端点の状態</summary>
public readonly record struct WallJunction(
    WallJunctionKind Kind, double X, double Y, Guid OwnerId);

/// <summary>どこにも繋がっていない壁の端</summary>
public readonly record struct WallOpenEnd(Guid WallId, double X, double Y);
