/*
 * Unitless 2D value used both as a point and as a vector. BuildingTransform subtracts two points
 * and reads Length to detect anchors that coincide.
 */
namespace ConcreteHelper.Quantity;

/// <summary>
/// 図面上の 2 次元座標（X・Y）。
/// </summary>
/// <remarks>
/// System.Drawing.PointF に依存しない、単位を持たない座標。
/// </remarks>
public readonly record struct Pt(double X, double Y)
{
    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    public static Pt operator *(Pt a, double k) => new(a.X * k, a.Y * k);

    /// <summary>ベクトルの長さ</summary>
    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>単位ベクトル。長さがほぼ 0 のときは (0, 0) を返す</summary>
    public Pt Normalized()
    {
        var len = Length;
        // Near-zero vectors return (0, 0) instead of dividing by about zero.
        return len < 1e-12 ? new Pt(0, 0) : new Pt(X / len, Y / len);
    }

    /// <summary>垂直方向</summary>
    public Pt Perp() => new(-Y, X);

    /// <summary>内積</summary>
    public double Dot(Pt other) => X * other.X + Y * other.Y;
}
