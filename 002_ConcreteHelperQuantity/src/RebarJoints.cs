namespace ConcreteHelper.Quantity;

/// <summary>
/// 継手の箇所数を決める式。<br/>
/// 横筋は 長さ ÷ 継手の間隔（D13 以下 6m・それより太い径 7m）の切り捨て、
/// 梁・スラブはスパンの段、柱は 1 か所＋階高 7m 以上で 階高 ÷ 7m の切り捨てを加える。
/// </summary>
public static class RebarJoints
{
    /// <summary>この径（mm）以下は継手の間隔を短くする。</summary>
    public const double GeneralSmallDMm = 13; // D13 以下

    public const double GeneralSmallPitchM = 6;

    public const double GeneralLargePitchM = 7;

    public const double ColumnExtraPitchM = 7; // 柱の継手は 7m から加算。

    public const double FoundationColumnMinM = 3; // （基礎柱）3m から継手。

    public const double WallVerticalPerFloor = 1; // 壁の縦筋の継手は階ごとに 1 か所。

    // ---------------------------------- 部材ごとの継手式

    /// <summary>横筋（一般鉄筋）の継手箇所数。長さ ÷ 間隔 の切り捨て。</summary>
    public static double General(double lengthM, double pitchM)
    {
        if (lengthM <= 0 || pitchM <= 0) return 0;
        // The small epsilon keeps an exact multiple from flooring one short. For example, 12 ÷ 6
        // gives 2, not 1.
        return Math.Floor(lengthM / pitchM + 1e-9);
    }

    /// <summary>横筋（一般鉄筋）の継手箇所数。鉄筋の径から間隔を決める。</summary>
    public static double General(double lengthM, string size)
        => General(lengthM: lengthM, pitchM: PitchFor(size));

    /// <summary>一般鉄筋の継手の間隔。D13 以下＝6m／それより太い径＝7m。</summary>
    public static double PitchFor(string size)
        => RebarSizes.DMm(size) <= GeneralSmallDMm ? GeneralSmallPitchM : GeneralLargePitchM;

    /// <summary>スパンの段で継手箇所数を決める（梁の内法スパン・スラブのスパン）。長さが 0 以下なら 0、どの段にも入らなければ最後の段。</summary>
    public static double ByLength(double lengthM, IReadOnlyList<JointStep> steps)
    {
        if (lengthM <= 0) return 0;
        foreach (JointStep step in steps)
        {
            // The comparison is strictly less than, so a span exactly at a bound falls into the
            // next step. For example, 5 m for a beam gives 1.
            if (lengthM < step.UnderM) return step.Places;
        }
        // A length beyond every bound takes the last step. For the slab steps, beyond 13.5 that is
        // 1.5.
        return steps.Count > 0 ? steps[^1].Places : 0;
    }

    /// <summary>柱の継手箇所数。1 か所＋階高 7m 以上なら 階高 ÷ 7m の切り捨て。</summary>
    public static double Column(double storyHeightM)
        => 1 + (storyHeightM >= ColumnExtraPitchM ? Math.Floor(storyHeightM / ColumnExtraPitchM + 1e-9) : 0);

    /// <summary>基礎柱の継手箇所数。3m 以上で 1、それ未満は 0。</summary>
    public static double FoundationColumn(double lengthM) => lengthM >= FoundationColumnMinM ? 1 : 0;

    /// <summary>梁の内法スパンの段：5 未満＝0.5／10 未満＝1／それ以上＝2。</summary>
    public static IReadOnlyList<JointStep> BeamSteps { get; } =
        new[] { new JointStep(5, 0.5), new JointStep(10, 1), new JointStep(double.PositiveInfinity, 2) };

    /// <summary>スラブのスパンの段：4.5 未満＝0.5／9 未満＝1／それ以上＝1.5。</summary>
    public static IReadOnlyList<JointStep> SlabSteps { get; } =
        new[] { new JointStep(4.5, 0.5), new JointStep(9, 1), new JointStep(13.5, 1.5) };
}

/// <summary>継手箇所数の段。長さが UnderM 未満なら Places か所。</summary>
public readonly record struct JointStep(double UnderM, double Places);
