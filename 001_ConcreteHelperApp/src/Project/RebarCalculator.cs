/*
 * Turns a project's members into rebar bars and masses. PartOf classifies a member by its kind
 * name, and ShapeOf measures its calibrated outline into a RebarShape. Of then hands that shape,
 * the member's template lines and the project's Rules to RebarEngine, adding wall extra bars and
 * spot bars, or only opening bars for a void. Helpers find which openings to deduct from a wall or
 * slab, count a wall's junctions and free ends, and trim a beam's span back to its supporting
 * columns. Mass methods add direct and adjustment kilograms and scale by the surcharge rate.
 * Everything is read from the project on each call, with nothing cached.
 */
using System.Drawing;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Project;

public sealed class RebarCalculator
{
    /// <summary>
    /// The only state; every lookup goes through it, so results follow the project's current
    /// contents.
    /// </summary>
    private readonly ConcreteProject _project;

    public RebarCalculator(ConcreteProject project) => _project = project;

    /// <summary>
    /// Builds a fresh RebarRules from the project's rebar settings on every access; the wall flag
    /// is true only for the wall structure type.
    /// </summary>
    public RebarRules Rules => new(_project.Rebar.LapFactor, _project.Rebar.AnchorFactor, _project.Rebar.HookFactor,
        _project.Rebar.GeneralSmallPitchM, _project.Rebar.GeneralLargePitchM, _project.Rebar.WeldFromDMm,
        _project.Rebar.ShearEndZoneFactor, _project.Rebar.Structure is StructureType.WallType,
        _project.Rebar.BeamEndRatio);

    /// <summary>
    /// A missing kind gives a null name, and a null or unlisted name falls to Other, which ShapeOf
    /// then rejects.
    /// </summary>
    public RebarPart PartOf(Member member)
        => _project.FindKind(member.KindId)?.Name switch
        {
            "柱" => RebarPart.Column, "壁" => RebarPart.Wall, "スラブ" => RebarPart.Slab,
            "基礎" => RebarPart.Footing, "梁" or "地中梁" => RebarPart.Beam,
            _ => RebarPart.Other,
        };

    /// <summary>
    /// この部材の鉄筋。開口なら、足し筋・ひげ筋だけ。
    /// </summary>
    public IReadOnlyList<RebarBar> Of(Member member)
    {
        // An opening gets its own bars and never goes through the template path below.
        if (member.IsVoid) return OpeningBarsOf(member);
        List<RebarBar> bars = [];
        // Template bars need both a rebar template and a measurable shape; if either is missing,
        // only spot bars are returned.
        if (_project.RebarOf(member) is { } template && ShapeOf(member) is { } shape)
        {
            bars.AddRange(RebarEngine.Compute(shape, template.Lines, Rules, template.NoJoint));
            if (PartOf(member) is RebarPart.Wall && _project.Rebar.CountWallExtraBars)
                bars.AddRange(RebarEngine.WallExtra(shape, WallExtraCountsOf(member), _project.Rebar.WallExtra, Rules));
        }
        // Spot bars are added whether or not the template path ran.
        bars.AddRange(SpotBarsOf(member));
        return bars;
    }

    /// <summary>
    /// 部位ごとに置いた補強筋。置けるのは床と基礎だけ。
    /// </summary>
    public IReadOnlyList<RebarBar> SpotBarsOf(Member member)
    {
        if (member.IsVoid || member.RebarSpots.Count == 0) return [];
        RebarPart part = PartOf(member);
        if (part is not (RebarPart.Slab or RebarPart.Footing)) return [];

        // Groups spots by kind, drops kinds the project no longer knows, and orders by the kind's
        // Order. For example, three spots of kind A and one of B give the counts (A, 3) and (B,
        // 1).
        List<RebarSpotCount> counts = member.RebarSpots.GroupBy(s => s.KindId)
            .Select(g => (kind: _project.FindRebarSpotKind(g.Key), n: g.Count()))
            .Where(x => x.kind is not null).OrderBy(x => x.kind!.Order)
            .Select(x => new RebarSpotCount(x.kind!.ToType(), x.n)).ToList();
        // Every spot referred to an unknown kind.
        if (counts.Count == 0) return [];

        // Spot bars need no member geometry, so a shape with zero dimensions and the default cover
        // is enough. Only the part and the member count carry over.
        RebarShape generic = new(part, Count: member.Count);
        return RebarEngine.Spots(generic, counts);
    }

    /// <summary>
    /// A void takes no spots; otherwise only a slab or a footing does (`or` joins the two patterns).
    /// </summary>
    public bool CanPlaceSpots(Member member)
        => !member.IsVoid && PartOf(member) is RebarPart.Slab or RebarPart.Footing;

    // ---- 壁の端部増し加工本数 -------------------------------------------

    /// <summary>
    /// 壁の端部増し加工本数。
    ///
    /// この壁が持つ他の壁との取り付き（Ｌ・Ｔ・十字）を種類ごとに数え、
    /// 柱にも梁にも取り付かない自由端を枠付きとして数えます。
    /// 上下の端は、床・基礎・梁が取り付かないものを数えます。
    /// </summary>
    public WallExtraCounts WallExtraCountsOf(Member wall)
    {
        // Any non-wall member gets the default, all-zero counts.
        if (PartOf(wall) is not RebarPart.Wall) return default;
        var cal = CalibrationOf(wall);
        List<WallLine> walls = WallLinesOn(wall, cal);

        // この壁を線として拾えなければ、何も数えない。
        if (walls.All(l => l.Id != wall.Id)) return default;

        // Only junctions this wall owns are counted, so a shared junction is counted once, on its
        // owner.
        List<WallJunction> junctions = WallJunctions.Find(walls)
            .Where(j => j.OwnerId == wall.Id).ToList();

        int framed = 0;
        // An open end that touches no column or beam counts as framed.
        foreach (WallOpenEnd open in WallJunctions.OpenEnds(walls).Where(e => e.WallId == wall.Id))
            if (!TouchesFrame(wall, new Pt(open.X, open.Y), cal)) framed++;

        return new WallExtraCounts(
            junctions.Count(j => j.Kind is WallJunctionKind.Corner),
            junctions.Count(j => j.Kind is WallJunctionKind.Tee),
            junctions.Count(j => j.Kind is WallJunctionKind.Cross),
            framed,
            FreeHorizontalEdges(wall, cal));
    }

    /// <summary>同じ図面・同じ階の壁を、始点と終点を結ぶ線にする。</summary>
    private List<WallLine> WallLinesOn(Member wall, PageCalibration? cal)
    {
        List<WallLine> lines = [];
        PdfDocumentSource? doc = _project.Drawings.FirstOrDefault(d => d.Id == wall.DrawingId);
        foreach (Member other in _project.MembersOn(doc, wall.PageIndex))
        {
            // Only non-void walls on the same floor count, each reduced to the straight segment
            // from its first to its last point, so any bends between are ignored.
            if (other.IsVoid || other.FloorId != wall.FloorId || PartOf(other) is not RebarPart.Wall) continue;
            List<Pt> mm = ToMm(other.Points, cal);
            if (mm.Count >= 2) lines.Add(new WallLine(other.Id, mm[0].X, mm[0].Y, mm[^1].X, mm[^1].Y));
        }
        return lines;
    }

    /// <summary>
    /// この点が、柱や梁に取り付いているか。
    /// そこでは、壁筋はその相手で止まっているので、枠付きを付けない。
    /// </summary>
    private bool TouchesFrame(Member wall, Pt point, PageCalibration? cal)
    {
        // The touch tolerance is at least half the wall thickness. With a 200 mm wall and a 30 mm
        // project tolerance, for example, a frame within 100 mm counts.
        double tolerance = Math.Max(_project.ToleranceMm, WallThicknessMm(wall, cal) / 2);
        PdfDocumentSource? doc = _project.Drawings.FirstOrDefault(d => d.Id == wall.DrawingId);
        foreach (Member other in _project.MembersOn(doc, wall.PageIndex))
        {
            if (other.Id == wall.Id || other.IsVoid) continue;
            RebarPart part = PartOf(other);
            if (part is not (RebarPart.Column or RebarPart.Beam)) continue;
            List<Pt> outline = MemberGeometry.OutlineMm(other, cal);
            // Outlines with fewer than three points cannot form a polygon and are skipped.
            if (outline.Count >= 3 && PolygonMath.Touches(outline, point, tolerance)) return true;
        }
        return false;
    }

    private static double WallThicknessMm(Member wall, PageCalibration? cal)
    {
        // An explicit width wins; otherwise the shorter side of the outline's bounding box is
        // taken, and 0 when there is no outline.
        if (wall.WidthMm > 0) return wall.WidthMm;
        List<Pt> outline = MemberGeometry.OutlineMm(wall, cal);
        if (outline.Count < 3) return 0;
        return Math.Min(outline.Max(p => p.X) - outline.Min(p => p.X),
            outline.Max(p => p.Y) - outline.Min(p => p.Y));
    }

    /// <summary>この壁の上端・下端のうち、床・基礎・梁が取り付かない端の数。0…2。</summary>
    private int FreeHorizontalEdges(Member wall, PageCalibration? cal)
    {
        // Without a calibration, both edges are treated as supported.
        if (cal is null) return 0;
        List<Pt> self = ToSpace(MemberGeometry.OutlineMm(wall, cal), cal.Transform);
        if (self.Count < 3) return 0;
        PdfDocumentSource? doc = _project.Drawings.FirstOrDefault(d => d.Id == wall.DrawingId);
        if (doc is null) return 0;

        CoordinateSpace space = _project.SpaceOf(doc, wall.PageIndex);
        Floor? floor = _project.FindFloor(wall.FloorId);
        var (bottom, top) = MemberGeometry.AbsoluteLevels(wall, floor);
        bool topFree = true;
        bool bottomFree = true;
        // Searches every member of the project, not just this page, so slabs and beams drawn on
        // other pages or drawings can close an edge when they share the same coordinate space.
        foreach (Member other in _project.Members)
        {
            if (other.Id == wall.Id || other.IsVoid) continue;
            RebarPart part = PartOf(other);
            if (part is not (RebarPart.Slab or RebarPart.Footing or RebarPart.Beam)) continue;
            PdfDocumentSource? otherDoc = _project.Drawings.FirstOrDefault(d => d.Id == other.DrawingId);
            if (otherDoc is null || _project.SpaceOf(otherDoc, other.PageIndex) != space) continue;
            PageCalibration? otherCal = _project.TryGetCalibration(otherDoc, other.PageIndex);
            // Uncalibrated pages cannot be placed in building coordinates, so their members are
            // ignored.
            if (otherCal is null || !otherCal.IsCalibrated) continue;
            var outline = ToSpace(MemberGeometry.OutlineMm(other, otherCal), otherCal.Transform);
            if (outline.Count < 3 || !PlanOverlaps(self, outline)) continue;
            Floor? otherFloor = _project.FindFloor(other.FloorId);
            var (ob, ot) = MemberGeometry.AbsoluteLevels(other, otherFloor);
            // A slab, footing or beam whose level range reaches the wall's top or bottom closes
            // that edge, and one member may close both.
            if (Reaches(ob, ot, top)) topFree = false;
            if (Reaches(ob, ot, bottom)) bottomFree = false;
        }
        return (topFree ? 1 : 0) + (bottomFree ? 1 : 0);
    }

    /// <summary>輪郭を建物座標へ写す。図面の位置合わせが無ければ、そのまま返す。</summary>
    private static List<Pt> ToSpace(List<Pt> outline, BuildingTransform transform)
    {
        // Changes the given list in place when aligned and returns the same list.
        if (!transform.IsAligned) return outline;
        for (int i = 0; i < outline.Count; i++) outline[i] = transform.ToBuilding(outline[i]);
        return outline;
    }

    /// <summary>平面で重なるか。最外形どうしが掠るだけのとり合いは除く。</summary>
    private static bool PlanOverlaps(IReadOnlyList<Pt> a, IReadOnlyList<Pt> b)
    {
        double overlapXMm = Math.Min(a.Max(p => p.X), b.Max(p => p.X)) - Math.Max(a.Min(p => p.X), b.Min(p => p.X));
        double overlapYMm = Math.Min(a.Max(p => p.Y), b.Max(p => p.Y)) - Math.Max(a.Min(p => p.Y), b.Min(p => p.Y));
        // Both overlaps must exceed 10 mm. Boxes spanning 0–1000 and 995–2000 overlap by 5 mm on X
        // and so do not count.
        return overlapXMm > 10 && overlapYMm > 10;
    }

    /// <summary>このレベルが、下端から上端までの範囲（許容差込み）に入るか。</summary>
    private static bool Reaches(double bottom, double top, double level)
        => level >= Math.Min(bottom, top) - LevelToleranceMm
        && level <= Math.Max(bottom, top) + LevelToleranceMm;

    private const double LevelToleranceMm = 50;

    /// <summary>足し筋・ひげ筋。開口から求めるので部位の形状に依らない。</summary>
    public IReadOnlyList<RebarBar> OpeningBarsOf(Member opening)
    {
        // Applies only to voids and only when the project counts opening bars.
        if (!opening.IsVoid || !_project.Rebar.CountOpeningBars) return [];
        if (OpeningSizeOf(opening) is not ({ } widthMm, var heightMm)) return [];
        if (widthMm <= 0 || heightMm <= 0) return [];
        // A count of 0 or less is still treated as one opening.
        return RebarEngine.Opening(widthMm, heightMm, _project.Rebar.Opening, Rules, Math.Max(1, opening.Count));
    }

    /// <summary>寸法の明記を優先し、なければ輪郭の外接寸法。</summary>
    public (double WidthMm, double HeightMm)? OpeningSizeOf(Member opening)
    {
        // Both explicit dimensions must be positive to be used; otherwise both come from the
        // outline.
        if (opening.OpeningWidthMm > 0 && opening.HeightMm > 0)
            return (opening.OpeningWidthMm, opening.HeightMm);
        List<Pt> outline = MemberGeometry.OutlineMm(opening, CalibrationOf(opening));
        if (outline.Count < 3) return null;
        double width = outline.Max(p => p.X) - outline.Min(p => p.X);
        double height = outline.Max(p => p.Y) - outline.Min(p => p.Y);
        // A degenerate outline, flat in either direction, gives no size.
        return width > 0 && height > 0 ? (width, height) : null;
    }

    /// <summary>
    /// この部材へ差し引く開口の寸法。
    /// </summary>
    public IReadOnlyList<RebarOpeningSize> DeductibleOpeningsOf(Member member)
    {
        // Only walls, slabs and footings take deductions; openings themselves take none.
        if (member.IsVoid) return [];

        return PartOf(member) switch
        {
            // 壁の開口は、この壁に取り付いているものだけ。
            RebarPart.Wall => WallOpenings(member),
            // 床の開口は、平面で重なるものを差し引く。
            RebarPart.Slab or RebarPart.Footing => SlabOpenings(member),
            _ => [],
        };
    }

    /// <summary>
    /// この壁を親にする開口。
    /// </summary>
    private List<RebarOpeningSize> WallOpenings(Member wall)
    {
        PageCalibration? cal = CalibrationOf(wall);

        List<RebarOpeningSize> openings = [];
        foreach (Member m in _project.Members)
        {
            // Matches openings by parent only, with no geometry check, so they may lie on any
            // page.
            if (!m.IsVoid || m.ParentMemberId != wall.Id) continue;
            if (OpeningSizeOf(m) is not ({ } w, var h)) continue;
            if (w <= 0 || h <= 0) continue;
            // Openings whose face area is not above the project minimum are too small to deduct.
            if (MemberGeometry.FaceAreaM2(m, cal) <= _project.MinVoidFaceAreaM2) continue;
            openings.Add(new RebarOpeningSize(w, h));
        }
        return openings;
    }

    /// <summary>
    /// この床に空いている開口。
    ///
    /// 同じ図面にあって親が空の開口のうち、平面と高さでこの床に重なるものを拾います。
    /// 寸法は、床の長手方向を幅にそろえます。
    /// </summary>
    private List<RebarOpeningSize> SlabOpenings(Member slab)
    {
        PageCalibration? cal = CalibrationOf(slab);
        var slabOutline = MemberGeometry.OutlineMm(slab, cal);
        if (slabOutline.Count < 3) return [];
        double slabWidth = slabOutline.Max(p => p.X) - slabOutline.Min(p => p.X);
        double slabHeight = slabOutline.Max(p => p.Y) - slabOutline.Min(p => p.Y);
        // A square slab counts as lengthwise.
        bool lengthwise = slabWidth >= slabHeight;
        var (slabBottom, slabTop) = MemberGeometry.AbsoluteLevels(slab, _project.FindFloor(slab.FloorId));

        PdfDocumentSource? doc = _project.Drawings.FirstOrDefault(d => d.Id == slab.DrawingId);
        List<RebarOpeningSize> openings = [];
        foreach (Member m in _project.MembersOn(doc, slab.PageIndex))
        {
            // Only voids without a parent are taken (null or an empty Guid); voids that belong to
            // a wall are left to WallOpenings.
            if (!m.IsVoid || m.ParentMemberId is { } parent && parent != Guid.Empty) continue;
            List<Pt> o = MemberGeometry.OutlineMm(m, cal);
            if (o.Count < 3 || !PlanOverlaps(slabOutline, o)) continue;
            var (ob, ot) = MemberGeometry.AbsoluteLevels(m, _project.FindFloor(m.FloorId));
            // The vertical ranges must overlap strictly; an opening that only meets the slab's top
            // or bottom is skipped.
            if (ot <= slabBottom || ob >= slabTop) continue;
            if (MemberGeometry.FaceAreaM2(m, cal) <= _project.MinVoidFaceAreaM2) continue;
            double w = o.Max(p => p.X) - o.Min(p => p.X);
            double h = o.Max(p => p.Y) - o.Min(p => p.Y);
            if (w <= 0 || h <= 0) continue;
            // Puts the opening's dimension along the slab's long axis first. An opening 600 wide
            // and 900 tall stays (600, 900) in an 8000 × 5000 slab but becomes (900, 600) in a
            // 4000 × 9000 slab.
            openings.Add(lengthwise ? new RebarOpeningSize(w, h) : new RebarOpeningSize(h, w));
        }
        return openings;
    }

    /// <summary>
    /// The per-member total is automatic mass plus manual adjustment; project-level adjustment is
    /// added only in ProjectMassKg.
    /// </summary>
    public double MassKgOf(Member member) => AutomaticKgOf(member) + AdjustmentKgOf(member);

    /// <summary>
    /// Three paths. A void gets its opening bars; a member without a template gets its direct
    /// kilograms times at least one count, plus spots; any other member gets the bars from Of,
    /// which already include spots. For example, a direct 12.5 kg with a count of 0 gives 12.5 kg.
    /// </summary>
    public double AutomaticKgOf(Member member)
        => member.IsVoid ? RebarEngine.TotalMassKg(OpeningBarsOf(member))
            : _project.RebarOf(member) is null
                ? member.DirectRebarKg * Math.Max(1, member.Count) + RebarEngine.TotalMassKg(SpotBarsOf(member))
                : RebarEngine.TotalMassKg(Of(member));

    /// <summary>
    /// Adjustments on voids are ignored, so ProjectMassKg never adds them.
    /// </summary>
    public double AdjustmentKgOf(Member member) => member.IsVoid ? 0 : member.RebarAdjustmentKg;

    public double ProjectMassKg()
        => _project.Members.Sum(MassKgOf) + _project.RebarAdjustmentTotalKg;

    public double ProjectAdjustmentKg()
        => _project.Members.Where(m => !m.IsVoid).Sum(AdjustmentKgOf) + _project.RebarAdjustmentTotalKg;

    /// <summary>
    /// Order mass is the computed mass times the surcharge rate; a rate of 1.03 turns 1000 kg into
    /// 1030 kg.
    /// </summary>
    public double OrderMassKgOf(Member member) => MassKgOf(member) * _project.Rebar.SurchargeRate;

    public double ProjectOrderMassKg() => ProjectMassKg() * _project.Rebar.SurchargeRate;

    public RebarShape? ShapeOf(Member member)
    {
        RebarPart part = PartOf(member);
        // Null means no shape, and Of then skips the template bars.
        if (part is RebarPart.Other) return null;

        PageCalibration? cal = CalibrationOf(member);
        List<Pt> outline = MemberGeometry.OutlineMm(member, cal);
        if (outline.Count < 3) return null;

        double minX = outline.Min(p => p.X), maxX = outline.Max(p => p.X);
        double minY = outline.Min(p => p.Y), maxY = outline.Max(p => p.Y);
        double width = maxX - minX, height = maxY - minY;
        // Bounding-box sides, so a rotated outline is measured by its axis-aligned extent.
        double shortSide = Math.Min(width, height);
        double longSide = Math.Max(width, height);
        double cover = _project.Rebar.CoverFor(_project.FindKind(member.KindId));
        bool isLowestFloor = IsLowestFloor(member);

        return part switch
        {
            RebarPart.Column => new RebarShape(part, width, height, member.HeightMm, 0, 0, 0, cover, member.Count, isLowestFloor, null),
            RebarPart.Wall => new RebarShape(part,
                member.WidthMm > 0 ? member.WidthMm : shortSide, 0, member.HeightMm,
                MemberGeometry.CenterlineLengthM(member, cal) * 1000 ?? longSide,
                0, 0, cover, member.Count, isLowestFloor,
                DeductibleOpeningsOf(member)),
            RebarPart.Beam => new RebarShape(part, member.WidthMm, member.HeightMm, 0,
                ClearSpanMm(member, cal).SpanMm, 0, 0, cover, member.Count, isLowestFloor, null),
            _ => new RebarShape(part, 0, 0, member.HeightMm, 0, shortSide, longSide,
                cover, member.Count, isLowestFloor, DeductibleOpeningsOf(member)),
        };
    }

    private PageCalibration? CalibrationOf(Member member)
    {
        PdfDocumentSource? doc = _project.Drawings.FirstOrDefault(d => d.Id == member.DrawingId);
        // A member on an unknown drawing gets no calibration, which later leaves its outline-based
        // measures empty or zero.
        return doc is null ? null : _project.TryGetCalibration(doc, member.PageIndex);
    }

    /// <summary>
    /// 梁の正味の内法。支点となる柱の辺まで取る。
    /// 柱の幅は、梁の線の向きに沿って測る。
    /// </summary>
    public (double SpanMm, bool Resolved) ClearSpanMm(Member member)
        => ClearSpanMm(member, CalibrationOf(member));

    private (double SpanMm, bool Resolved) ClearSpanMm(Member member, PageCalibration? cal)
    {
        List<Pt> mm = ToMm(member.Points, cal);
        // A line needs two points to have ends; fewer gives a zero, unresolved span.
        if (mm.Count < 2) return (0, false);

        double span = PolygonMath.PolylineLength(mm);
        bool resolved = true;
        (Pt End, Pt Inner)[] ends = [(mm[0], mm[1]), (mm[^1], mm[^2])];
        foreach (var (end, inner) in ends)
        {
            Member? support = SupportAt(member, end, cal);
            // An end without a column keeps its full length and marks the span unresolved, while
            // the other end is still trimmed.
            if (support is null) { resolved = false; continue; }
            Pt dir = Normalize(inner - end);
            // Removes half the column's depth along the beam. A 6000 mm line between two columns
            // 600 mm deep gives 6000 − 300 − 300 = 5400 mm.
            span -= ExtentAlong(support, cal, dir) / 2;
        }
        // Clamped so that columns larger than the line never yield a negative span.
        return (Math.Max(0, span), resolved);
    }

    /// <summary>その線の一端に取り付いている、他の柱（支点）。</summary>
    private Member? SupportAt(Member beam, Pt point, PageCalibration? cal)
    {
        PdfDocumentSource? doc = _project.Drawings.FirstOrDefault(d => d.Id == beam.DrawingId);
        foreach (Member other in _project.MembersOn(doc, beam.PageIndex))
        {
            if (other.Id == beam.Id || other.IsVoid) continue;
            // Matches the kind name directly rather than through PartOf; the point must lie inside
            // the outline, not just touch it.
            if (_project.FindKind(other.KindId)?.Name != "柱") continue;
            List<Pt> o = MemberGeometry.OutlineMm(other, cal);
            if (o.Count >= 3 && PolygonMath.Contains(o, point)) return other;
        }
        return null;
    }

    /// <summary>
    /// Projects each outline point onto the direction and returns the spread, which is the depth
    /// measured along that line.
    /// </summary>
    private static double ExtentAlong(Member member, PageCalibration? cal, Pt direction)
    {
        List<Pt> outline = MemberGeometry.OutlineMm(member, cal);
        // With no outline, or a zero direction from Normalize, the extent is 0.
        if (outline.Count == 0) return 0;
        double min = double.MaxValue, max = double.MinValue;
        foreach (Pt p in outline)
        {
            double t = p.X * direction.X + p.Y * direction.Y;
            min = Math.Min(min, t);
            max = Math.Max(max, t);
        }
        return max - min;
    }

    private static Pt Normalize(Pt v)
    {
        double length = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        // A near-zero vector gives a zero direction instead of a division by zero.
        return length < 1e-9 ? new Pt(0, 0) : new Pt(v.X / length, v.Y / length);
    }

    private static List<Pt> ToMm(IEnumerable<PointF> points, PageCalibration? cal)
    {
        List<Pt> result = [];
        // Without a calibration, no points convert; points that the calibration cannot convert are
        // dropped one by one.
        if (cal is null) return result;
        foreach (PointF p in points)
            if (cal.ToMm(p) is { } mm) result.Add(new Pt(mm.X, mm.Y));
        return result;
    }

    private bool IsLowestFloor(Member member)
    {
        Floor? floor = _project.FindFloor(member.FloorId);
        if (floor is null) return false;
        // The lowest floor is the first in the project's ordered list; a member with no floor is
        // never on it.
        Floor? lowest = _project.OrderedFloors.FirstOrDefault();
        return lowest is not null && lowest.Id == floor.Id;
    }
}
