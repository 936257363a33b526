/*
 * Record structs holding rebar quantity settings: the rule factors and pitches, extra-bar layouts
 * for openings and wall junctions with standard presets, spot bar types with their place counts,
 * and per-wall junction counts.
 */
namespace ConcreteHelper.Quantity;

public readonly record struct RebarRules(
    double LapFactor = 40,
    double AnchorFactor = 35,
    double HookFactor = 6,
    double GeneralSmallPitchM = RebarJoints.GeneralSmallPitchM,
    double GeneralLargePitchM = RebarJoints.GeneralLargePitchM,
    double WeldFromDMm = 0,
    double ShearEndZoneFactor = 1.5,
    bool WallStructure = false,
    double BeamEndRatio = 0.25) {
    /// <summary>
    /// Bars with a diameter at or below RebarJoints.GeneralSmallDMm take the small pitch, and
    /// thicker bars take the large pitch.
    /// </summary>
    public double GeneralPitchM(string size) => RebarSizes.DMm(size) <= RebarJoints.GeneralSmallDMm ? GeneralSmallPitchM : GeneralLargePitchM;

    /// <summary>
    /// A WeldFromDMm of zero or less turns welding off. Otherwise any bar at or above that diameter
    /// counts as welded, so a 22 mm bar is welded with a 19 mm threshold.
    /// </summary>
    public bool IsWeld(double dMm) => WeldFromDMm > 0 && dMm >= WeldFromDMm;

    public bool IsWeld(string size) => IsWeld(RebarSizes.DMm(size));
}

public readonly record struct RebarOpening(
    string Size = "D13",
    int BarsPerEdge = 2,
    int DiagonalBars = 1,
    double DiagonalLengthMm = 1000) {
    public static RebarOpening Standard => new("D13", 2, 1, 1000);
}

public readonly record struct RebarWallExtra(
    string Size = "D13",
    int CornerBars = 2,
    int TeeBars = 3,
    int CrossBars = 4,
    int EndVerticalBars = 2,
    int EndHorizontalBars = 2) {
    public static RebarWallExtra Standard => new("D13", 2, 3, 4, 2, 2);

    /// <summary>
    /// Any kind other than Corner or Tee falls to the default arm and uses CrossBars.
    /// </summary>
    public int BarsFor(WallJunctionKind kind) => kind switch {
        WallJunctionKind.Corner => CornerBars,
        WallJunctionKind.Tee => TeeBars,
        _ => CrossBars,
    };
}

public readonly record struct RebarSpotType(string Name = "", string Size = "D13", int BarsPerSpot = 2,
    double LengthMm = 1000);

public readonly record struct RebarSpotCount(RebarSpotType Type, int Places);

public readonly record struct WallExtraCounts(int Corners = 0, int Tees = 0, int Crosses = 0, int VerticalEnds = 0,
    int HorizontalEnds = 0) {
    /// <summary>
    /// True only when all five counts are zero.
    /// </summary>
    public bool None => Corners == 0 && Tees == 0 && Crosses == 0 && VerticalEnds == 0 && HorizontalEnds == 0;
}
