using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Model;

public sealed class RebarSettings
{
    public Guid DefaultSteelId { get; set; }
    public double LapFactor { get; set; }
    public double AnchorFactor { get; set; }
    public double HookFactor { get; set; }
    public double GeneralSmallPitchM { get; set; }
    public double GeneralLargePitchM { get; set; }
    public double WeldFromDMm { get; set; }
    public double ShearEndZoneFactor { get; set; }
    public StructureType Structure { get; set; }
    public double BeamEndRatio { get; set; }
    public bool CountWallExtraBars { get; set; }
    public RebarWallExtra WallExtra { get; set; } = RebarWallExtra.Standard;
    public bool CountOpeningBars { get; set; }
    public RebarOpening Opening { get; set; } = RebarOpening.Standard;
    public double SurchargeRate { get; set; }
    public double CoverFor(MemberKind? kind) => 40;
}
