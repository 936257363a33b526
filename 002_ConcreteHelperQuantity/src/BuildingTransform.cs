namespace ConcreteHelper.Quantity;

/// <summary>
/// 図面（PDF / DXF）上の座標系を、変更伝票の座標系に合わせる変換。
/// </summary>
/// <remarks>
/// 図面と伝票で同じ意味を持つ 2 点から、回転と平行移動だけの変換を定める。
/// </remarks>
public readonly struct BuildingTransform
{
    /// <summary>回転角の余弦</summary>
    private readonly double _cos;

    /// <summary>
    /// Sine and cosine are computed once here so that ToBuilding and ToPage need no trigonometric
    /// calls for each point.
    /// </summary>
    private readonly double _sin;
    private readonly double _srcX;
    private readonly double _srcY;
    private readonly double _dstX;
    private readonly double _dstY;

    /// <summary>回転角（ラジアン、反時計回り正）</summary>
    public double RotationRad { get; }

    /// <summary>
    /// A default instance, such as Identity, leaves this false, so both conversion methods return
    /// their input unchanged.
    /// </summary>
    private readonly bool _aligned;

    /// <summary>整合変換が定まったか。false のときは変換を行わない（ピクセル座標のまま）。</summary>
    public bool IsAligned => _aligned;

    /// <summary>
    /// 回転角（度）。<see cref="RotationRad"/> を度に直したもの。
    /// 図面が伝票の向きと何度ずれているかを表す（デバッグ用）。
    /// </summary>
    public double RotationDeg => RotationRad * 180.0 / Math.PI;

    private BuildingTransform(double rotationRad, Pt source, Pt destination)
    {
        RotationRad = rotationRad;
        _aligned = true;
        _cos = Math.Cos(rotationRad);
        _sin = Math.Sin(rotationRad);
        _srcX = source.X;
        _srcY = source.Y;
        _dstX = destination.X;
        _dstY = destination.Y;
    }

    /// <summary>変換しない（図面ピクセル座標のまま使う）。整合変換がないときの既定。</summary>
    public static BuildingTransform Identity => default;

    /// <summary>
    /// 図面と伝票について 2 点が分かっているとき、そのまま重なる変換を作る。
    /// </summary>
    /// <param name="pageA">図面上の点 A（PDF mm、Y 上向き）</param>
    /// <param name="pageB">図面上の点 B（PDF mm、Y 上向き）</param>
    /// <param name="buildingA">伝票上の点 A（伝票座標）</param>
    /// <param name="buildingB">伝票上の点 B（伝票座標）</param>
    /// <remarks>
    /// 2 点が近すぎる入力は退化するので null を返す。
    /// </remarks>
    public static BuildingTransform? FromAnchors(Pt pageA, Pt pageB, Pt buildingA, Pt buildingB)
    {
        // Page mm and building coordinates both have Y up, so no flip is needed: a flip would
        // mirror the plan about the anchor line.
        var pageVec = pageB - pageA;
        var buildingVec = buildingB - buildingA;
        const double Eps = 1e-6;
        // Anchors closer than Eps (in input units) give no direction, so the angle would be
        // undefined.
        if (pageVec.Length < Eps || buildingVec.Length < Eps) return null;

        // This angle is not normalized and may fall outside (-π, π]. Cos and sin do not depend on
        // that. Example: page vector (1, 0) and building vector (0, 1) give π/2.
        var angle = Math.Atan2(buildingVec.Y, buildingVec.X) - Math.Atan2(pageVec.Y, pageVec.X);
        // The transform rotates about page A and moves it onto building A. No scale is fitted, so
        // B lands on building B only when both anchor distances are equal.
        return new BuildingTransform(angle, pageA, buildingA);
    }

    /// <summary>図面上の点（PDF mm、Y 上向き）を伝票座標に変換する</summary>
    public Pt ToBuilding(Pt pageMm)
    {
        if (!_aligned) return pageMm;
        var dx = pageMm.X - _srcX;
        var dy = pageMm.Y - _srcY;
        return new Pt(
            _cos * dx - _sin * dy + _dstX,
            _sin * dx + _cos * dy + _dstY);
    }

    /// <summary>伝票座標の点を図面上の位置（PDF mm、Y 上向き）に戻す（デバッグ用）</summary>
    public Pt ToPage(Pt building)
    {
        if (!_aligned) return building;
        var dx = building.X - _dstX;
        var dy = building.Y - _dstY;
        // The inverse rotation uses the transposed matrix.
        return new Pt(
            _cos * dx + _sin * dy + _srcX,
            -_sin * dx + _cos * dy + _srcY);
    }
}
