/*
 * Turns a member's shape, its reinforcement rows and the project rules into a take-off list of
 * RebarBar rows, each with a bar count, a length in metres, joint places and mass. Compute sends
 * every row, by member part, to a per-part method; beams first get their main bars from BeamMain,
 * which pairs end and centre rows into through bars and cut bars. Each per-part method builds a
 * Length chain of named terms (span, anchorage, hooks, laps) and a count with a readable note, and
 * Make turns the two into a RebarBar. Multiply scales count, joint places and mass by the number
 * of identical members. Opening, WallExtra and Spots are separate public entry points for extra
 * bars, and TotalMassKg sums any resulting list.
 */
namespace ConcreteHelper.Quantity;

/// <summary>
/// 配筋を展開する計算関数（純粋関数）。<br/>
/// <para>
/// 部材の寸法・配筋の指定・継手の指定・部材の数から、鉄筋ごとの本数・長さ・質量を出し、<br/>
/// 長さの内訳（部品名＋長さの明細）と本数の算定式を添える。
/// </para>
/// </summary>
public static class RebarEngine
{
    /// <summary>部材の配筋行を 1 つの「抜き出し明細表」に計算する。</summary>
    public static List<RebarBar> Compute(RebarShape shape, IEnumerable<RebarLine> lines, RebarRules rules,
                                         bool noJoint = false)
    {
        // Materializes the rows once, reusing the caller's list when it already is one, because
        // beams read them twice: once in BeamMain and again in the loop below.
        IReadOnlyList<RebarLine> rows = lines as IReadOnlyList<RebarLine> ?? [.. lines];
        List<RebarBar> bars = [];
        // 同じ部材の数
        int multiplier = Math.Max(1, shape.Count); // 梁の主筋は最後にまとめて掛ける

        // Beam main bars are built from all rows together, since end and centre rows of the same
        // face must be paired; in the loop below, BeamOther returns null for the Main role, so
        // those rows are not counted again.
        if (shape.Part == RebarPart.Beam)
        {
            bars.AddRange(BeamMain(shape, rows, rules, noJoint));
        }

        foreach (RebarLine line in rows)
        {
            // A row whose size name is not found produces nothing rather than failing.
            if (RebarSizes.Find(line.Size) is not { } size) continue;
            if (line.Count <= 0 && line.PitchMm <= 0) continue; // 数も間隔も未指定

            // Each per-part method returns null when the row's role does not apply to that part or
            // its dimensions are missing; an unlisted part also gives null.
            RebarBar? bar = shape.Part switch
            {
                RebarPart.Column => Column(shape: shape, line: line, size: size, rules: rules, noJoint: noJoint),
                RebarPart.Wall => Wall(shape: shape, line: line, size: size, rules: rules, noJoint: noJoint),
                RebarPart.Slab or RebarPart.Footing => Slab(shape: shape, line: line, size: size, rules: rules, noJoint: noJoint),
                RebarPart.Beam => BeamOther(shape: shape, line: line, size: size, rules: rules, noJoint: noJoint),
                _ => null,
            };

            if (bar is not null)
            {
                bars.Add(Multiply(bar, multiplier)); // 同じ部材の数を掛ける
                // The opening deduction is added right after its bar, and only when that bar was
                // produced, so a negative row never appears without the positive row it reduces.
                if (OpeningDeduction(shape: shape, line: line, size: size) is { } deduction)
                {
                    // 開口ぶんの控除も同じ本数
                    bars.Add(Multiply(deduction, multiplier));
                }
            }
        }

        // Main bars from BeamMain are not multiplied yet, while the other beam rows were already
        // scaled inside the loop and never carry the Main role, so nothing is multiplied twice.
        // With 3 identical beams, 4 top bars become 12.
        if (shape.Part == RebarPart.Beam && multiplier > 1)
        {
            for (int i = 0; i < bars.Count; i++)
            {
                if (bars[i].Role == RebarRole.Main) bars[i] = Multiply(bars[i], multiplier);
            }
        }

        return bars;
    }

    /// <summary>同じ部材の数を掛ける（本数・継手箇所数・質量を同じだけ掛ける）。</summary>
    private static RebarBar Multiply(RebarBar bar, int multiplier) => multiplier <= 1 ? bar : bar with
    {
        Bars = bar.Bars * multiplier,
        JointPlaces = bar.JointPlaces * multiplier,
        MassKg = bar.MassKg * multiplier,
        CountNote = $"{bar.CountNote} ×{multiplier}（部材の本数）".Trim(),
    };

    // ------------------------------------------------------ 概算・一覧用（画面・帳票の合計）

    /// <summary>抜き出した鉄筋の合計質量（kg）。</summary>
    public static double TotalMassKg(IEnumerable<RebarBar> bars) => bars.Sum(b => b.MassKg);

    // ------------------------------------------------------------------ 柱

    private static RebarBar? Column(RebarShape shape, RebarLine line, RebarSize size, RebarRules rules,
                                    bool noJoint)
    {
        double d = size.DMm;
        switch (line.Role)
        {
            case RebarRole.Main:
            {
                // Column main bars need an explicit count; a pitch alone yields no bar here.
                if (line.Count <= 0) return null;
                // 柱の継手は 1 か所、階高 7m 以上なら加算
                double joints = noJoint ? 0 : RebarJoints.Column(storyHeightM: shape.HeightMm / 1000.0);
                // Length is the story height plus laps, plus anchorage into the footing only on
                // the lowest story; elsewhere that term is zero and Length.Add drops it from the
                // breakdown. Example: a 4000 mm story gives 1 joint, a 7500 mm story gives 1 +
                // floor(7.5 / 7) = 2.
                var length = new Length()
                    .Add("階高", shape.HeightMm)
                    .Lap(rules, joints, d)
                    .Add("基礎への定着 " + Factor(rules.AnchorFactor) + "d",
                        shape.Lowest ? rules.AnchorFactor * d : 0);
                // A layer count of 0 or less counts as one layer, so 8 bars in 2 layers give 16.
                int bars = line.Count * Math.Max(1, line.Layers);
                return Make(line: line, size: size, bars: bars, length: length, joints: joints,
                    countNote: $"配筋の指定 {bars} 本");
            }
            case RebarRole.Shear:
            {
                // Hoops are counted by pitch, so a row without a pitch yields no bar.
                if (line.PitchMm <= 0) return null;
                // 帯筋の長さはかぶりを控除した周長＋フック。端部の詰め区間には断面の長いほうの辺を使う。
                Length? length = Hoop(widthMm: shape.WidthMm, depthMm: shape.DepthMm,
                    coverMm: shape.CoverMm, line: line, rules: rules, d: d);
                // Null when the cover uses up the section and the perimeter is not positive.
                if (length is null) return null;
                // The end zone for column hoops uses the longer side of the section, e.g. 600 for
                // a 500 by 600 column.
                double longer = Math.Max(shape.WidthMm, shape.DepthMm);
                (double count, string note) c = ShearCount(lengthMm: shape.HeightMm, depthMm: longer,
                    line: line, rules: rules);
                return Make(line: line, size: size, bars: c.count, length: length, joints: 0,
                    countNote: c.note);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Hoop length is the clear perimeter inside the cover plus two hooks when the row asks for
    /// them. Example: 600 by 600 with cover 40 gives 2 × (520 + 520) = 2080 mm, and hooks add 2 ×
    /// HookFactor × d.
    /// </summary>
    private static Length? Hoop(double widthMm, double depthMm, double coverMm, RebarLine line,
                                RebarRules rules, double d)
    {
        // 幅・せいからそれぞれかぶり厚さの 2 倍を差し引いた寸法の周長に、フックを足す。
        double perim = 2.0 * ((widthMm - 2 * coverMm) + (depthMm - 2 * coverMm));
        // Returning null lets callers drop the row instead of producing a zero or negative length.
        if (perim <= 0) return null;
        return new Length()
            .Add(coverMm > 0 ? $"周長（かぶり {coverMm:0} 控除）" : "周長（断面の外周）", perim)
            .Add("フック " + Factor(rules.HookFactor) + "d×2", line.Hook ? 2.0 * rules.HookFactor * d : 0);
    }

    /// <summary>
    /// 柱・梁の帯筋本数。一般部は中央区間を間隔で割って「切り上げ ＋1」、端部は詰め区間
    /// （せい × 係数、長さの半分まで）を間隔で割って切り上げ、両端で 2 倍にする。
    /// 柱も梁も同じ考えで、長さ＝柱は階高、梁は内法スパン。
    /// </summary>
    private static (double count, string note) ShearCount(double lengthMm, double depthMm, RebarLine line,
                                                          RebarRules rules)
    {
        // The end zone is capped at half the length so the two end zones never overlap. Example:
        // depth 600, a factor of 1.5 and a height of 3000 give min(900, 1500) = 900 mm.
        double endZone = Math.Min(rules.ShearEndZoneFactor * depthMm, lengthMm / 2.0);
        if (line.Zone == RebarZone.End)
        {
            // End rows count only the end zones: 900 / 100 pitch = 9, rounded up, times two ends =
            // 18 hoops. Callers have already returned when the pitch is not positive.
            double count = 2.0 * Math.Ceiling(endZone / line.PitchMm);
            return (count,
                $"詰め {M(endZone)}m（せいの {Factor(rules.ShearEndZoneFactor)} 倍）"
                + $" ÷ {M(line.PitchMm)}m 切上 ×両端 ＝ {count:0.#} 本");
        }

        // The centre part is what remains between the end zones, clamped at zero; continuing the
        // example, 3000 − 1800 = 1200 mm at pitch 200 gives ceil(6) + 1 = 7 hoops. Every zone
        // other than End takes this branch.
        double center = Math.Max(0, lengthMm - 2.0 * endZone);
        double general = Math.Ceiling(center / line.PitchMm) + 1.0;
        return (general, $"一般部 {M(center)}m ÷ {M(line.PitchMm)}m 切上 ＋1 ＝ {general:0.#} 本");
    }

    private static RebarBar? Wall(RebarShape shape, RebarLine line, RebarSize size, RebarRules rules,
                                  bool noJoint)
    {
        double d = size.DMm;
        // Wall rows are spaced by pitch; a count alone gives no wall bar.
        if (line.PitchMm <= 0) return null;
        switch (line.Role)
        {
            case RebarRole.Vertical:
            {
                // 縦筋は階ごとに 1 か所の継手。
                double joints = noJoint ? 0 : RebarJoints.WallVerticalPerFloor;
                // Length is one story height plus laps; the count is spread along the wall length,
                // so a 5 m wall at pitch 200 gives 26 bars per layer.
                var length = new Length().Add("階高", shape.HeightMm).Lap(rules, joints, d);
                (double count, string note) = Spacing(lengthMm: shape.LengthMm, pitchMm: line.PitchMm,
                    layers: line.Layers, alongName: "壁の長さ");
                return Make(line: line, size: size, bars: count, length: length, joints: joints, countNote: note);
            }
            // The joint pitch comes from the rules for this size; with a 13 m wall and a 6 m
            // pitch, RebarJoints.General gives floor(13 / 6) = 2 joints.
            case RebarRole.Horizontal:
            {
                // 横筋の継手は 壁の長さ ÷ 継手の間隔 の切り捨て。
                double joints = noJoint ? 0
                    : RebarJoints.General(lengthM: shape.LengthMm / 1000.0, pitchM: rules.GeneralPitchM(size.Name));
                // Horizontal bars get anchorage at both ends, and their count is spread over the
                // story height.
                var length = new Length()
                    .Add("壁の長さ", shape.LengthMm)
                    .Add("定着 " + Factor(rules.AnchorFactor) + "d×2", 2 * rules.AnchorFactor * d)
                    .Lap(rules, joints, d);
                (double count, string note) = Spacing(lengthMm: shape.HeightMm, pitchMm: line.PitchMm,
                    layers: line.Layers, alongName: "階高");
                return Make(line: line, size: size, bars: count, length: length, joints: joints, countNote: note);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// 壁・スラブの開口ぶんの控除。開口にかかる鉄筋だけを短くする：
    /// 鉄筋に直角な方向の開口長さ ÷ 鉄筋の間隔 を切り捨てた本数（× 段数）に、開口を通る側の長さを掛けて、
    /// 抜き出した明細表から差し引く。
    /// </summary>
    private static RebarBar? OpeningDeduction(RebarShape shape, RebarLine line, RebarSize size)
    {
        // Only walls, slabs and footings with at least one opening and a pitched row get a
        // deduction.
        if (shape.Openings is not { Count: > 0 }) return null; // 開口が無ければ控除なし
        if (shape.Part is not (RebarPart.Wall or RebarPart.Slab or RebarPart.Footing)) return null; // 壁・床スラブだけ
        if (line.PitchMm <= 0) return null;
        // 鉄筋に「直角」な方向の開口長さなので、筋の向きで引く寸法が変わる。壁の縦筋・床スラブの
        // 短辺筋＝開口の幅、壁の横筋・床の長辺筋＝開口の高さ。
        bool facingVertical = line.Role is RebarRole.Vertical or RebarRole.ShortSpan;
        // Roles other than these four spacing roles are not deducted.
        if (line.Role is not (RebarRole.Vertical or RebarRole.Horizontal
            or RebarRole.ShortSpan or RebarRole.LongSpan)) return null;

        int layers = Math.Max(1, line.Layers);
        double bars = 0, totalLength = 0; // totalLength は 本数×長さ 合計（mm・段込み）
        List<string> notes = [];
        foreach (RebarOpeningSize opening in shape.Openings)
        {
            double along = facingVertical ? opening.LengthMm : opening.HeightMm;   // 開口の鉄筋直角長さ
            double across = facingVertical ? opening.HeightMm : opening.LengthMm; // 鉄筋が開口を通る長さ
            // Openings with a zero or negative side are skipped.
            if (along <= 0 || across <= 0) continue;
            // Bars cut by the opening: its size across the bars divided by the pitch, floored,
            // times layers. Example: vertical bars at 200 through an opening 1000 wide and 2000
            // high give floor(5) = 5 bars, each shortened by 2000 mm.
            double b = Math.Floor(along / line.PitchMm) * layers; // 切り捨て
            if (b <= 0) continue;
            bars += b;
            totalLength += b * across;
            notes.Add($"{along / 1000.0:0.000}m ÷ {line.PitchMm / 1000.0:0.000}m 切捨"
                + $"{(layers > 1 ? $" ×{layers} 段" : "")} ＝ {b:0.#} 本");
        }
        // No deduction row when no opening removes a whole bar.
        if (bars <= 0) return null;

        // Several openings merge into one row with the mean length, so count × length still equals
        // the total removed; the example gives 10000 / 5 / 1000 = 2.0 m.
        double mean = totalLength / bars / 1000.0; // 平均の開口長さ (m)
        // Count and mass are negative, so summing the list, as TotalMassKg does, subtracts the
        // opening; joint places are zero.
        return new RebarBar(RebarRole.OpeningDeduction, line.Face, line.Zone, size.Name,
            -bars, mean, 0, -bars * mean * size.MassKgPerM)
        {
            Terms = [new RebarTerm("開口ぶん", mean)],
            CountNote = string.Join(" ／ ", notes),
            Label = "開口の控除（" + RebarLine.RoleName(line.Role) + "）",
        };
    }

    private static RebarBar? Slab(RebarShape shape, RebarLine line, RebarSize size, RebarRules rules,
                                  bool noJoint)
    {
        double d = size.DMm;
        if (line.PitchMm <= 0) return null;
        // 鉄筋の長さ ＝ 方向ごとのスパン。本数は直交方向の寸法を間隔で割って切り上げ ＋1。
        // 基礎スラブは壁式構造でなければ梁と同じ継手の段を使う。
        (double span, double across, string spanName, string acrossName) = line.Role switch
        {
            RebarRole.ShortSpan => (shape.ShortSpanMm, shape.LongSpanMm, "短辺", "長辺"),
            RebarRole.LongSpan => (shape.LongSpanMm, shape.ShortSpanMm, "長辺", "短辺"),
            _ => (0, 0, "", ""),
        };
        // Other roles fall through to zero spans and return null, as do missing span dimensions.
        if (span <= 0 || across <= 0) return null;

        // Example: a 6 m slab span uses SlabSteps and gets 1 joint; a span of 13.5 m or more falls
        // past the last step and still gets its 1.5 places.
        IReadOnlyList<JointStep> steps = shape.Part == RebarPart.Footing && !rules.WallStructure
            ? RebarJoints.BeamSteps : RebarJoints.SlabSteps;
        double joints = noJoint ? 0 : RebarJoints.ByLength(span / 1000.0, steps);
        // Length is the span plus anchorage at both ends, hooks only if requested, and laps; the
        // count runs along the other span.
        var length = new Length()
            .Add(spanName, span)
            .Add("定着 " + Factor(rules.AnchorFactor) + "d×2", 2 * rules.AnchorFactor * d)
            .Add("フック " + Factor(rules.HookFactor) + "d×2", line.Hook ? 2 * rules.HookFactor * d : 0)
            .Lap(rules, joints, d);
        (double count, string note) = Spacing(lengthMm: across, pitchMm: line.PitchMm,
            layers: line.Layers, alongName: acrossName);
        return Make(line: line, size: size, bars: count, length: length, joints: joints, countNote: note);
    }

    // ------------------------------------------------------------------ 梁

    /// <summary>
    /// 梁の主筋。内法スパンを通す鉄筋と、両端にスパンの
    /// <see cref="RebarRules.BeamEndRatio"/> だけ入る筋に分ける。
    /// 「端部」と「中央部」を同じ径で指定したときは、少ないほうの本数を通し筋とし、
    /// 端部の残りの本数 ×両端だけが端部の筋になる。
    /// </summary>
    private static List<RebarBar> BeamMain(RebarShape shape, IReadOnlyList<RebarLine> lines,
                                           RebarRules rules, bool noJoint)
    {
        List<RebarBar> bars = [];
        double span = shape.LengthMm;
        // A beam without a clear span gets no main bars.
        if (span <= 0) return bars;

        // All through bars of this beam share one joint count taken from the span, e.g. 0.5 for a
        // 4 m span and 2 for a 12 m span.
        double joints = noJoint ? 0 : RebarJoints.ByLength(span / 1000.0, RebarJoints.BeamSteps);

        // A through bar is the clear span plus anchorage at both ends plus laps; its zone is
        // always All, whatever the source row says.
        RebarBar Through(RebarLine line, RebarSize size, double count, string note)
        {
            var length = new Length()
                .Add("内法スパン", span)
                .Add("定着 " + Factor(rules.AnchorFactor) + "d×2", 2 * rules.AnchorFactor * size.DMm)
                .Lap(rules, joints, size.DMm);
            return Make(role: line.Role, face: line.Face, zone: RebarZone.All, size: size, bars: count,
                length: length, joints: joints, countNote: note);
        }

        // A cut bar is the end ratio of the span plus anchorage at one end, with no joints; the
        // count passed in already covers both ends.
        RebarBar Cut(RebarLine line, RebarSize size, double count, string note)
        {
            var length = new Length()
                .Add($"内法スパン ×{rules.BeamEndRatio:0.###}（端部区間）", span * rules.BeamEndRatio)
                .Add("定着 " + Factor(rules.AnchorFactor) + "d", rules.AnchorFactor * size.DMm);
            return Make(line: line, size: size, bars: count, length: length, joints: 0, countNote: note);
        }

        // Each face is handled on its own, so top and bottom rows never pair; only the first row
        // of each zone per face is used.
        foreach (RebarFace face in new[] { RebarFace.Top, RebarFace.Bottom, RebarFace.None })
        {
            List<RebarLine> mains = [.. lines.Where(l => l.Role == RebarRole.Main && l.Face == face)];
            if (mains.Count == 0) continue;
            RebarLine? end = mains.FirstOrDefault(l => l.Zone == RebarZone.End);
            RebarLine? center = mains.FirstOrDefault(l => l.Zone == RebarZone.Center);
            RebarLine? all = mains.FirstOrDefault(l => l.Zone == RebarZone.All);

            // An All-zone row is a plain through bar, counted as count × layers.
            if (all is not null && RebarSizes.Find(all.Size) is { } allSize)
            {
                int count = all.Count * Math.Max(1, all.Layers);
                bars.Add(Through(all, allSize, count, $"配筋の指定 {count} 本（通し）"));
            }

            if (end is not null || center is not null)
            {
                // Pairing needs both rows with the same size, compared without case; otherwise
                // each row is taken at face value.
                bool sameSize = end is not null && center is not null
                                && string.Equals(end.Size, center.Size, StringComparison.OrdinalIgnoreCase);
                // 中央部から通しに延びる本数
                if (center is not null && RebarSizes.Find(center.Size) is { } centerSize)
                {
                    // Example: end 4 and centre 2 of the same size give 2 through bars; with
                    // different sizes, all centre bars run through.
                    int through = sameSize ? Math.Min(end!.Count, center.Count) : center.Count;
                    if (through > 0)
                    {
                        bars.Add(Through(center, centerSize, through * Math.Max(1, center.Layers),
                            sameSize ? $"端部 {end!.Count} 本と中央 {center.Count} 本の少ないほう ＝ {through} 本（通し）"
                                     : $"中央の本数 {through} 本（通し）"));
                    }
                }
                if (end is not null && RebarSizes.Find(end.Size) is { } endSize)
                {
                    // Continuing, 4 − 2 = 2 extra bars per end, times layers, times two ends = 4
                    // cut bars; with different sizes, all 4 end bars are cut, giving 8. An end
                    // count below the centre count gives no cut bars.
                    int cut = sameSize ? Math.Max(0, end.Count - center!.Count) : end.Count;
                    if (cut > 0)
                    {
                        bars.Add(Cut(end, endSize, cut * Math.Max(1, end.Layers) * 2,
                            sameSize ? $"端部 {end.Count} 本 − 中央 {center!.Count} 本 ＝ {cut} 本 ×両端 ＝ {cut * 2} 本"
                                     : $"端部の本数 {cut} 本 ×両端 ＝ {cut * 2} 本"));
                    }
                }
            }
        }
        return bars;
    }

    private static RebarBar? BeamOther(RebarShape shape, RebarLine line, RebarSize size, RebarRules rules,
                                       bool noJoint)
    {
        double d = size.DMm;
        double span = shape.LengthMm;
        // Without a clear span, no other beam bars are produced.
        if (span <= 0) return null;
        switch (line.Role)
        {
            case RebarRole.Shear:
            {
                if (line.PitchMm <= 0) return null;
                // Beam hoops use the section depth for the end zone and the clear span as the
                // length.
                Length? length = Hoop(widthMm: shape.WidthMm, depthMm: shape.DepthMm,
                    coverMm: shape.CoverMm, line: line, rules: rules, d: d);
                if (length is null) return null;
                (double count, string note) = ShearCount(lengthMm: span, depthMm: shape.DepthMm,
                    line: line, rules: rules);
                return Make(line: line, size: size, bars: count, length: length, joints: 0,
                    countNote: note);
            }
            case RebarRole.Waist:
            {
                if (line.Count <= 0) return null;
                // Waist bars run the full clear span and use the same beam joint steps as the main
                // bars.
                double joints = noJoint ? 0 : RebarJoints.ByLength(span / 1000.0, RebarJoints.BeamSteps);
                var length = new Length()
                    .Add("内法スパン", span)
                    .Add("定着 " + Factor(rules.AnchorFactor) + "d×2", 2 * rules.AnchorFactor * d)
                    .Lap(rules, joints, d);
                int count = line.Count * Math.Max(1, line.Layers);
                return Make(line: line, size: size, bars: count, length: length, joints: joints,
                    countNote: $"配筋の指定 {count} 本");
            }
            case RebarRole.Spacer:
            {
                // Spacer length is the beam width minus cover on both sides plus optional hooks;
                // no bar when that is not positive.
                if (line.PitchMm <= 0) return null;
                var length = new Length()
                    .Add($"梁幅 − かぶり {shape.CoverMm:0}×2",
                         shape.WidthMm - 2 * shape.CoverMm)
                    .Add("フック " + Factor(rules.HookFactor) + "d×2", line.Hook ? 2 * rules.HookFactor * d : 0);
                if (length.Mm <= 0) return null;
                // The count is the span over the pitch rounded up, without the extra bar that
                // Spacing adds: 6000 / 1000 gives 6.
                double count = Math.Ceiling(span / line.PitchMm);
                return Make(line: line, size: size, bars: count, length: length, joints: 0,
                    countNote: $"内法 {M(span)}m ÷ {M(line.PitchMm)}m 切上 ＝ {count:0.#} 本");
            }
            default:
                return null;
        }
    }

    // ---------------------------------------------------------------- 共通の細部

    /// <summary>直線部の本数 ＝ ⌈長さ ÷ 間隔⌉＋1（両端の筋）。列数を掛ける。</summary>
    private static (double count, string note) Spacing(double lengthMm, double pitchMm, int layers,
                                                        string alongName)
    {
        // A zero or negative length or pitch gives no bars and an empty note.
        if (lengthMm <= 0 || pitchMm <= 0) return (0, "");
        // The +1 adds the bar at the far end: 5000 / 200 = 25 spaces, so 26 bars; two layers give
        // 52, and the note shows the layer step.
        double per = Math.Ceiling(lengthMm / pitchMm) + 1.0; // 切り上げ ＋1
        int layerCount = Math.Max(1, layers);
        string note = $"{alongName} {M(lengthMm)}m ÷ {M(pitchMm)}m 切上 ＋1 ＝ {per:0.#} 本";
        return (per * layerCount, layerCount > 1 ? $"{note} ×{layerCount} 列 ＝ {(per * layerCount):0.#} 本" : note);
    }

    /// <summary>
    /// 開口補強筋。縦・横・斜めの 3 種類を、開口の寸法と設定の本数・長さから出し、
    /// 開口の個数を掛ける。
    /// </summary>
    public static List<RebarBar> Opening(double widthMm, double heightMm, RebarOpening opening,
                                         RebarRules rules, int count = 1)
    {
        List<RebarBar> bars = [];
        // An unknown size gives an empty list.
        if (RebarSizes.Find(opening.Size) is not { } size) return bars;
        double d = size.DMm;
        // 縦・横の補強筋は両端に定着を足す。
        double anchor = rules.AnchorFactor * d;
        string anchorNote = "定着 " + Factor(rules.AnchorFactor) + "d×2";

        // 縦補強筋：長さ＝開口の高さ、片側 n 本は左右で × 2
        if (opening.BarsPerEdge > 0 && heightMm > 0)
        {
            // BarsPerEdge bars on the left and on the right, each the opening height plus
            // anchorage at both ends.
            bars.Add(Make(role: RebarRole.OpeningVertical, face: RebarFace.None, zone: RebarZone.All,
                size: size, bars: opening.BarsPerEdge * 2,
                length: new Length().Add("開口の高さ", heightMm).Add(anchorNote, 2 * anchor),
                joints: 0, countNote: $"片側 {opening.BarsPerEdge} 本 ×2（左右） ＝ {opening.BarsPerEdge * 2} 本"));
        }

        // 横補強筋：長さ＝開口の幅
        if (opening.BarsPerEdge > 0 && widthMm > 0)
        {
            // The same count along the top and bottom, sized by the opening width.
            bars.Add(Make(role: RebarRole.OpeningHorizontal, face: RebarFace.None, zone: RebarZone.All,
                size: size, bars: opening.BarsPerEdge * 2,
                length: new Length().Add("開口の幅", widthMm).Add(anchorNote, 2 * anchor),
                joints: 0, countNote: $"片側 {opening.BarsPerEdge} 本 ×2（上下） ＝ {opening.BarsPerEdge * 2} 本"));
        }

        // 斜補強筋：隅ごとに n 本（4 隅）。長さは設定値そのまま
        if (opening.DiagonalBars > 0 && opening.DiagonalLengthMm > 0 && widthMm > 0 && heightMm > 0)
        {
            // Diagonal bars need both opening sides to be positive but use only the configured
            // length, with the count repeated at four corners.
            bars.Add(Make(role: RebarRole.OpeningDiagonal, face: RebarFace.None, zone: RebarZone.All,
                size: size, bars: opening.DiagonalBars * 4,
                length: new Length().Add("斜め筋 1 本の長さ（設定）", opening.DiagonalLengthMm),
                joints: 0, countNote: $"隅 {opening.DiagonalBars} 本 ×4 隅 ＝ {opening.DiagonalBars * 4} 本"));
        }

        // 開口の個数ぶん掛ける
        int multiplier = Math.Max(1, count);
        // A count below one is treated as one; each bar's count, joint places and mass are scaled
        // together.
        return multiplier == 1 ? bars : [.. bars.Select(b => Multiply(b, multiplier))];
    }

    /// <summary>
    /// 壁の交差部（L・T・十字）と端部の補強筋。交差部と端部の縦補強は階高に継手 1 か所、
    /// 端部の横補強は壁の長さ＋定着 ×2。同じ部材の数を掛ける。
    /// </summary>
    public static List<RebarBar> WallExtra(RebarShape shape, WallExtraCounts counts,
                                           RebarWallExtra extra, RebarRules rules)
    {
        List<RebarBar> bars = [];
        // Nothing is built when the counts report none or the size is unknown.
        if (counts.None) return bars;
        if (RebarSizes.Find(extra.Size) is not { } size) return bars;
        double d = size.DMm;
        // One joint per junction bar or end vertical bar, whatever the height; its lap is added
        // through Length.Lap.
        double joints = 1; // 1 本につき継手 1 か所

        foreach ((WallJunctionKind kind, int places, string name) in new[]
        {
            (WallJunctionKind.Corner, counts.Corners, "L 型"),
            (WallJunctionKind.Tee, counts.Tees, "T 型"),
            (WallJunctionKind.Cross, counts.Crosses, "＋型"),
        })
        {
            // Bars per place come from the extra settings by junction kind, and a kind with no
            // places or no bars is skipped. Example: 3 T junctions with 2 bars each give 6 bars of
            // story height plus one lap.
            int barCount = extra.BarsFor(kind);
            if (places <= 0 || barCount <= 0 || shape.HeightMm <= 0) continue;
            int count = places * barCount;
            bars.Add(Make(role: RebarRole.WallJunction, face: RebarFace.None, zone: RebarZone.All,
                size: size, bars: count,
                length: new Length().Add("階高", shape.HeightMm).Lap(rules, joints, d),
                joints: joints, countNote: $"{name} {places} か所 ×{barCount} 本 ＝ {count} 本")
                with
            { Label = "交差部補強筋 " + name });
        }

        // 端部の縦補強：階高＋継手
        if (counts.VerticalEnds > 0 && extra.EndVerticalBars > 0 && shape.HeightMm > 0)
        {
            // Vertical end bars are places × bars, with the same length and joint rule as the
            // junction bars.
            int barCount = counts.VerticalEnds * extra.EndVerticalBars;
            bars.Add(Make(role: RebarRole.WallEndVertical, face: RebarFace.None, zone: RebarZone.All,
                size: size, bars: barCount,
                length: new Length().Add("階高", shape.HeightMm).Lap(rules, joints, d),
                joints: joints, countNote: $"端部 {counts.VerticalEnds} か所 ×{extra.EndVerticalBars} 本 ＝ {barCount} 本"));
        }

        // 端部の横補強：壁の長さ＋定着 ×2
        if (counts.HorizontalEnds > 0 && extra.EndHorizontalBars > 0 && shape.LengthMm > 0)
        {
            // Horizontal end bars run the wall length with anchorage at both ends and no joints.
            int barCount = counts.HorizontalEnds * extra.EndHorizontalBars;
            bars.Add(Make(role: RebarRole.WallEndHorizontal, face: RebarFace.None, zone: RebarZone.All,
                size: size, bars: barCount,
                length: new Length().Add("壁の長さ", shape.LengthMm)
                    .Add("定着 " + Factor(rules.AnchorFactor) + "d×2", 2 * rules.AnchorFactor * d),
                joints: 0, countNote: $"端部 {counts.HorizontalEnds} か所 ×{extra.EndHorizontalBars} 本 ＝ {barCount} 本"));
        }

        // Scaling happens after all rows are built, so each row is multiplied once.
        int multiplier = Math.Max(1, shape.Count); // 同じ部材の数
        return multiplier == 1 ? bars : [.. bars.Select(b => Multiply(b, multiplier))];
    }

    /// <summary>
    /// 規定の補強筋。か所数 × 1 か所の本数を本数とし、長さは種類ごとの設定値。
    /// 見出しは補強筋の名前。
    /// </summary>
    public static List<RebarBar> Spots(RebarShape shape, IEnumerable<RebarSpotCount> spots)
    {
        List<RebarBar> bars = [];
        foreach (RebarSpotCount row in spots)
        {
            RebarSpotType type = row.Type;
            // Rows with no places, no bars or no length are skipped, as are unknown sizes; no
            // joints or anchorage are added to the configured length.
            if (row.Places <= 0 || type.BarsPerSpot <= 0 || type.LengthMm <= 0) continue;
            if (RebarSizes.Find(type.Size) is not { } size) continue;
            int count = row.Places * type.BarsPerSpot;
            bars.Add(Make(role: RebarRole.Spot, face: RebarFace.None, zone: RebarZone.All,
                size: size, bars: count,
                length: new Length().Add("1 本の長さ", type.LengthMm), joints: 0,
                countNote: $"{row.Places} か所 ×{type.BarsPerSpot} 本 ＝ {count} 本")
                with { Label = string.IsNullOrWhiteSpace(type.Name) ? "補強筋" : type.Name });
        }

        int multiplier = Math.Max(1, shape.Count); // 同じ部材の数
        return multiplier == 1 ? bars : [.. bars.Select(b => Multiply(b, multiplier))];
    }

    /// <summary>
    /// Factors print with up to three decimals and no trailing zeros, so 1.5 stays 1.5 and 40
    /// prints as 40.
    /// </summary>
    private static string Factor(double value) => value.ToString("0.###");

    /// <summary>寸法明細の長さ（mm）を m で表す（数え上げ説明に使う）。</summary>
    private static string M(double mm) => (mm / 1000.0).ToString("0.000");

    /// <summary>
    /// Takes role, face and zone from the row.
    /// </summary>
    private static RebarBar Make(RebarLine line, RebarSize size, double bars, Length length, double joints,
                                 string countNote)
        => Make(line.Role, line.Face, line.Zone, size, bars, length, joints, countNote);

    private static RebarBar Make(RebarRole role, RebarFace face, RebarZone zone, RebarSize size, double bars,
                                 Length length, double joints, string countNote)
    {
        // Length is converted to metres once; joint places are joints per bar × bars, and mass is
        // bars × metres × mass per metre. Example: 26 bars of 3.5 m give 91 m times the size's
        // mass per metre, and 0.5 joints each give 13 joint places.
        double lengthM = length.Mm / 1000.0;
        return new RebarBar(role, face, zone, size.Name, bars, lengthM,
            bars * joints, bars * lengthM * size.MassKgPerM)
        {
            Terms = length.Terms,
            CountNote = countNote,
        };
    }

    /// <summary>寸法明細の足し算（定着・継手・フックを別々に足して合計を出す）。</summary>
    private sealed class Length
    {
        /// <summary>
        /// Breakdown terms in metres; their sum in millimetres is kept in Mm.
        /// </summary>
        private readonly List<RebarTerm> _terms = [];

        public double Mm { get; private set; }

        public IReadOnlyList<RebarTerm> Terms => _terms;

        public Length Add(string name, double mm)
        {
            if (Math.Abs(mm) < 1e-9) return this; // 0 の項は明細に出さない
            // Terms are stored in metres while the running total stays in millimetres.
            _terms.Add(new RebarTerm(name, mm / 1000.0));
            Mm += mm;
            return this;
        }

        /// <summary>継手の長さ（重ね継手は係数 × d、圧接は長さに足さない）を足す。</summary>
        public Length Lap(RebarRules rules, double joints, double d)
        {
            // No joints means no term.
            if (joints <= 0) return this;
            // For sizes the rules treat as welded, the joint is listed with zero length so the
            // breakdown still shows it.
            if (rules.IsWeld(d))
            {
                _terms.Add(new RebarTerm(
                    $"継手 圧接×{joints:0.#} か所（長さに足さない）", 0));
            }
            else
            {
                // Lap length is joints × factor × d; with 2 joints, a factor of 40 and d = 20, it
                // adds 1600 mm.
                Add($"継手 {Factor(rules.LapFactor)}d×{joints:0.#} か所",
                    joints * rules.LapFactor * d);
            }
            return this;
        }
    }
}
