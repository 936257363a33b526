/*
 * Computes concrete volumes, formwork areas and overlap records for vertical prisms. It cuts the
 * model into horizontal slices at every distinct bottom and top level of deducting members and
 * voids, plus the ground level when it falls strictly inside that range. In each slice,
 * ProcessSlice removes voids and then earlier, higher-priority solid from each member, so shared
 * concrete is counted once. Sides then measures the exposed edges of each slice, and Horizontal
 * measures the plan difference between consecutive slices. Compute owns the per-Id dictionaries
 * and the solid totals, and the helpers add to them. Plan coordinates are scaled to integer
 * micrometres for Clipper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace ConcreteHelper.Quantity;

/// <summary>物量計算エンジン。</summary>
public static class QuantityEngine
{
    /// <summary>
    /// Multiplying a millimetre coordinate by this gives the integer micrometre value that Clipper
    /// works on, so plan geometry keeps 1 µm resolution.
    /// </summary>
    private const double Scale = 1000;             // μm/mm
    /// <summary>
    /// Clipper areas come out in µm²; for example, a 100 mm square is 100000 µm a side, which is
    /// 1e10 µm², and dividing by this gives 10000 mm².
    /// </summary>
    private const double AreaScale = 1_000_000;    // μm²/mm²
    private const double CubicMmPerCubicM = 1e9;
    private const double SquareMmPerSquareM = 1e6;
    /// <summary>
    /// A point 0.1 mm off an edge's midpoint decides which side of the edge is open.
    /// </summary>
    private const double ProbeUm = 100;             // 法線プローブの距離
    /// <summary>
    /// A vertex of another member within 0.05 mm of an edge splits that edge, so each piece is
    /// either wholly shared or wholly exposed.
    /// </summary>
    private const double CutEpsUm = 50;             // 辺分割用の近傍範囲

    public static QuantityResult Compute(
        IReadOnlyList<Prism> members, IReadOnlyList<Prism>? voids = null, QuantityOptions? options = null)
    {
        // With no options given, the defaults of QuantityOptions apply.
        options ??= new QuantityOptions();

        var summary = new Dictionary<Guid, Totals>();
        var formwork = new Dictionary<Guid, FormworkTotals>();
        var solidFaces = new Dictionary<Guid, FaceCollector>();
        var overlaps = new Dictionary<(Guid, Guid), OverlapTotals>();
        var solidTotal = new SolidTotals();

        var work = new List<Work>();
        foreach (var member in members)
        {
            // Ids key every result dictionary, so a repeated Id would merge two members' totals.
            if (summary.ContainsKey(member.Id))
                throw new ArgumentException($"部材 ID が重複しています: {member.Id}", nameof(members));
            // An outline with fewer than three points gets no paths, giving zero area and zero
            // gross volume, but its Id still appears in every result.
            var paths = member.Outline.Count >= 3 ? ToPaths(member.Outline) : new Paths64();
            var area = AreaMm2(paths);
            // Gross is plan area times height in m³; for example, 200000 mm² × 3000 mm = 6e8 mm³,
            // which is 0.6 m³.
            var gross = area * member.HeightMm / CubicMmPerCubicM;
            var totals = new Totals { Gross = gross };
            summary[member.Id] = totals;
            formwork[member.Id] = new FormworkTotals();
            solidFaces[member.Id] = new FaceCollector();

            // Entries are registered before this check, so degenerate members report zeros instead
            // of being absent.
            if (area <= 0 || member.HeightMm <= 0) continue;
            // Non-deducting members are never sliced: their net equals gross, they get no
            // formwork, and they do not cut into other members.
            if (!member.Deduct) totals.Net = gross;
            else work.Add(new Work(member, paths));
        }

        // When MinVoidFaceAreaM2 is positive, voids whose face area is at or below it are dropped
        // from the whole calculation.
        var voidWork = (voids ?? Array.Empty<Prism>())
            .Where(v => v.Outline.Count >= 3 && v.HeightMm > 0
                && (options.MinVoidFaceAreaM2 <= 0 || v.FaceAreaM2 > options.MinVoidFaceAreaM2))
            .Select(v => new Work(v, ToPaths(v.Outline)))
            .ToList();

        if (work.Count > 0)
        {
            // Members are processed by ascending Priority, with Order breaking ties; an earlier
            // member keeps a shared region, and later members are deducted.
            work.Sort((a, b) => a.Prism.Priority == b.Prism.Priority
                ? a.Prism.Order.CompareTo(b.Prism.Order)
                : a.Prism.Priority.CompareTo(b.Prism.Priority));

            // The slices are materialized because their count is checked after the loop.
            var slices = Slices(work, voidWork, options).ToList();
            var previous = Slab.Empty;
            double previousTop = 0;
            foreach (var (bottom, top) in slices)
            {
                var slab = ProcessSlice(bottom, top, work, voidWork, options, summary, overlaps);
                // Horizontal faces at this slice's bottom come from comparing the slab below with
                // this one, so this call must run before previous is replaced.
                Horizontal(previous, slab, bottom, options, formwork, solidFaces, solidTotal);
                Sides(slab, bottom, top, options, formwork, solidFaces, solidTotal);
                previous = slab;
                previousTop = top;
            }
            // A final comparison with an empty slab yields the top faces of the highest slice.
            if (slices.Count > 0) Horizontal(previous, Slab.Empty, previousTop, options, formwork, solidFaces, solidTotal);
        }

        return new QuantityResult
        {
            Volumes = summary.ToDictionary(pair => pair.Key, pair => new PrismVolume(
                pair.Key, pair.Value.Gross, Math.Max(0, pair.Value.Gross - pair.Value.Net), Math.Min(pair.Value.Gross, pair.Value.Net))),
            Formwork = formwork.ToDictionary(pair => pair.Key, pair => new PrismFormwork(
                pair.Key, pair.Value.Side, pair.Value.Bottom, pair.Value.Top)),
            Faces = solidFaces.ToDictionary(pair => pair.Key, pair => pair.Value.Build()),
            Overlaps = overlaps
                .Select(pair => new Overlap(pair.Key.Item1, pair.Key.Item2,
                    pair.Value.HeightM > 0 ? pair.Value.VolumeM3 / pair.Value.HeightM : 0, pair.Value.HeightM, pair.Value.VolumeM3))
                .OrderByDescending(o => o.VolumeM3)
                .ToList(),
            SolidSideM2 = solidTotal.Side,
            SolidBottomM2 = solidTotal.Bottom,
            SolidTopM2 = solidTotal.Top,
        };
    }

    /// <summary>
    /// Example: a member at 0–3000 mm, a void at 1000–2000 mm and GL 500 give levels 0, 500, 1000,
    /// 2000 and 3000, which make four slices. The caller ensures the list is non-empty, which Min
    /// and Max need.
    /// </summary>
    private static IEnumerable<(double Bottom, double Top)> Slices(List<Work> members, List<Work> voids, QuantityOptions options)
    {
        var levels = members.Concat(voids).SelectMany(w => new[] { w.Prism.BottomMm, w.Prism.TopMm }).ToList();
        double min = levels.Min(), max = levels.Max();
        // GL is added only strictly between the extremes, so it never creates a slice outside the
        // model.
        if (options.GlLevelMm > min && options.GlLevelMm < max) levels.Add(options.GlLevelMm);
        var sorted = levels.Distinct().OrderBy(z => z).ToList();
        for (int i = 0; i + 1 < sorted.Count; i++)
            if (sorted[i + 1] > sorted[i]) yield return (sorted[i], sorted[i + 1]);
    }

    /// <summary>
    /// Activity is tested at the slice midpoint, so a prism that only touches a slice boundary is
    /// not active in that slice.
    /// </summary>
    private static Slab ProcessSlice(double bottom, double top,
        List<Work> members, List<Work> voids, QuantityOptions options,
        Dictionary<Guid, Totals> totals, Dictionary<(Guid, Guid), OverlapTotals> overlaps)
    {
        double thickness = top - bottom, mid = (bottom + top) / 2;
        var activeMembers = members.Where(w => w.Prism.BottomMm <= mid && w.Prism.TopMm >= mid).ToList();
        if (activeMembers.Count == 0) return Slab.Empty;
        var activeVoids = voids.Where(v => v.Prism.BottomMm <= mid && v.Prism.TopMm >= mid).ToList();

        // All active voids are unioned once per slice, and their combined bounds let members
        // outside them skip the clipping.
        Paths64? voidCombined = null;
        Bounds voidBounds = default;
        if (activeVoids.Count > 0)
        {
            var all = new Paths64();
            foreach (var v in activeVoids) all.AddRange(v.Paths);
            voidCombined = Clipper.Union(all, FillRule.NonZero);
            voidBounds = Bounds.Of(activeVoids.Select(v => v.Bounds));
        }

        var solid = new Paths64();
        var solidBounds = default(Bounds);
        var haveSolid = false;
        var earlier = new List<(Guid Id, Paths64 Paths, Bounds Bounds)>();
        var slice = new List<SliceMember>();
        foreach (var member in activeMembers)
        {
            var paths = member.Paths;
            // Voids take precedence over member overlaps: the void region is removed before the
            // member is compared with the accumulated solid.
            if (voidCombined is not null && member.Bounds.Intersects(voidBounds))
            {
                var intersected = Clipper.Intersect(paths, voidCombined, FillRule.NonZero);
                if (AreaMm2(intersected) > 0)
                {
                    // Void overlaps are recorded under the key (member, void).
                    Attribute(member.Prism.Id, intersected,
                        activeVoids.Select(v => (v.Prism.Id, v.Paths)), thickness, overlaps);
                    paths = Clipper.Difference(paths, voidCombined, FillRule.NonZero);
                    // As with overlaps, a strip of the member narrower than the tolerance left along
                    // a void's edge goes: eroded by half the tolerance, it vanishes before the rest
                    // grows back.
                    double half = options.ToleranceMm / 2 * Scale;
                    if (half > 0)
                        paths = Clipper.InflatePaths(Clipper.InflatePaths(paths, -half, JoinType.Miter, EndType.Polygon, 2.0),
                            half, JoinType.Miter, EndType.Polygon, 2.0);
                }
            }

            var net = paths;
            // A region that fails IsSignificant is not deducted, so a sliver thinner than the
            // tolerance stays counted in both members.
            if (haveSolid && member.Bounds.Intersects(solidBounds))
            {
                var intersected = Clipper.Intersect(paths, solid, FillRule.NonZero);
                if (IsSignificant(intersected, options.ToleranceMm))
                {
                    // Only earlier members whose bounds touch this one are offered as owners, in
                    // priority order.
                    Attribute(member.Prism.Id, intersected,
                        earlier.Where(p => p.Bounds.Intersects(member.Bounds)).Select(p => (p.Id, p.Paths)),
                        thickness, overlaps);
                    net = Clipper.Difference(paths, solid, FillRule.NonZero);
                }
            }
            // Net volume adds the slice's net area times its thickness, even when the net area is
            // empty.
            totals[member.Prism.Id].Net += AreaMm2(net) * thickness / CubicMmPerCubicM;
            // Only members with some net area left are given side and horizontal faces in this
            // slice.
            if (net.Count > 0) slice.Add(new SliceMember(member.Prism.Id, net, member.Prism.CountFormwork));

            // The solid grows by the member's shape after void removal, not by its net, so the
            // union covers every member processed so far.
            var grown = new Paths64(solid);
            grown.AddRange(paths);
            solid = Clipper.Union(grown, FillRule.NonZero);
            solidBounds = haveSolid ? solidBounds.Union(member.Bounds) : member.Bounds;
            haveSolid = true;
            earlier.Add((member.Prism.Id, paths, member.Bounds));
        }
        return new Slab(solid, slice);
    }

    /// <summary>
    /// Overlap is charged greedily: each owner takes the part of the remaining region it covers,
    /// and that part is removed so the next owner cannot claim it.
    /// </summary>
    private static void Attribute(Guid deductedId, Paths64 region,
        IEnumerable<(Guid, Paths64)> candidates, double thickness, Dictionary<(Guid, Guid), OverlapTotals> overlaps)
    {
        var remaining = region;
        foreach (var (ownerId, owner) in candidates)
        {
            if (remaining.Count == 0) break;
            double area = AreaMm2(Clipper.Intersect(remaining, owner, FillRule.NonZero));
            if (area <= 0) continue;
            var key = (deductedId, ownerId);
            if (!overlaps.TryGetValue(key, out var totals)) overlaps[key] = totals = new OverlapTotals();
            totals.VolumeM3 += area * thickness / CubicMmPerCubicM;
            // Height grows by the slice thickness for each slice where the pair overlaps, so the
            // summed height spans those slices and Compute can derive an average area from volume
            // over height.
            totals.HeightM += thickness / Scale;
            remaining = Clipper.Difference(remaining, owner, FillRule.NonZero);
        }
    }

    /// <summary>
    /// Example: a 20 mm tolerance erodes by 10 mm (10000 µm) from each side, so a 15 mm-wide sliver
    /// disappears and a 30 mm-wide one survives.
    /// </summary>
    private static bool IsSignificant(Paths64 region, double toleranceMm)
    {
        if (region.Count == 0) return false;
        // With no positive tolerance, any positive area counts.
        if (toleranceMm <= 0) return AreaMm2(region) > 0;
        var eroded = Clipper.InflatePaths(region, -toleranceMm / 2 * Scale, JoinType.Miter, EndType.Polygon, 2.0);
        return eroded.Count > 0 && AreaMm2(eroded) > 0;
    }

    private static void Sides(
        Slab slab, double bottom, double top, QuantityOptions options,
        Dictionary<Guid, FormworkTotals> formwork, Dictionary<Guid, FaceCollector> faces, SolidTotals solid)
    {
        double thickness = top - bottom;
        // Example: 2000 mm of edge (2,000,000 µm) over a 3000 mm slice gives 6e6 mm², which is 6
        // m².
        double ToArea(double lengthUm) => lengthUm / Scale * thickness / SquareMmPerSquareM;
        if (thickness <= 0 || slab.Solid.Count == 0) return;
        // A slice whose midpoint is at or below GL counts no side area unless
        // CountUndergroundSides is set.
        if ((bottom + top) / 2 <= options.GlLevelMm && !options.CountUndergroundSides) return;

        // This converts each exposed segment's length into m² for the face collector.
        double areaPerUm = thickness / Scale / SquareMmPerSquareM;
        // The whole union's perimeter, holes included, is added first; exposed edges of members
        // not counting formwork are then taken off, and what is left stands for formwork-counted
        // sides.
        solid.Side += ToArea(PerimeterUm(slab.Solid));
        // 部材ごと
        foreach (var member in slab.Members)
        {
            var collector = member.CountFormwork ? faces[member.Id] : null;
            double area = ToArea(ExposedPerimeterUm(member, slab.Members, collector, areaPerUm));
            if (area <= 0) continue;
            if (member.CountFormwork) formwork[member.Id].Side += area;
            else solid.Side -= area;
        }
    }

    /// <summary>
    /// Every path is treated as closed, so the closing edge from the last point back to the first
    /// is included.
    /// </summary>
    private static double PerimeterUm(Paths64 paths)
    {
        double total = 0;
        foreach (var p in paths)
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                total += Math.Sqrt(dx * dx + dy * dy);
            }
        return total;
    }

    /// <summary>
    /// Each edge of the member's net is split where neighbours' vertices sit on it, and each piece
    /// is then tested for exposure separately.
    /// </summary>
    private static double ExposedPerimeterUm(SliceMember member, List<SliceMember> all, FaceCollector? collector, double areaPerUm)
    {
        double total = 0;
        foreach (var path in member.Net)
        {
            for (int i = 0; i < path.Count; i++)
            {
                var a = path[i]; var b = path[(i + 1) % path.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double lengthUm = Math.Sqrt(dx * dx + dy * dy);
                // Edges shorter than 1 µm are rounding residue and are skipped.
                if (lengthUm < 1) continue;

                var interior = SplitParameters(a, dx, dy, lengthUm, member, all);
                double from = 0;
                foreach (var to in interior)
                {
                    total += ExposedLengthUm(a, dx, dy, lengthUm, from, to, member, all, collector, areaPerUm);
                    from = to;
                }
                total += ExposedLengthUm(a, dx, dy, lengthUm, from, 1, member, all, collector, areaPerUm);
            }
        }
        return total;
    }

    /// <summary>
    /// Returns the sorted interior parameters t in (0,1) along the edge. Example: edge
    /// (0,0)→(10000,0) and a neighbour vertex at (4000,30) give t = 0.4 at a distance of 30 µm, so
    /// the edge is split there.
    /// </summary>
    private static List<double> SplitParameters(Point64 a, double dx, double dy, double lengthUm,
        SliceMember self, List<SliceMember> all)
    {
        List<double>? splits = null;
        double minX = Math.Min(a.X, a.X + dx) - CutEpsUm;
        double maxX = Math.Max(a.X, a.X + dx) + CutEpsUm;
        double minY = Math.Min(a.Y, a.Y + dy) - CutEpsUm;
        double maxY = Math.Max(a.Y, a.Y + dy) + CutEpsUm;

        foreach (var other in all)
        {
            // A bounding box widened by the cut distance rejects far members cheaply.
            if (ReferenceEquals(other, self) || !other.Overlaps(minX, minY, maxX, maxY)) continue;
            foreach (var path in other.Net)
                foreach (var p in path)
                {
                    double px = p.X - a.X, py = p.Y - a.Y;
                    double t = (px * dx + py * dy) / (lengthUm * lengthUm);
                    // Points at or beyond the endpoints would give empty or outside spans, so only
                    // strictly interior parameters are kept.
                    if (t <= 1e-9 || t >= 1 - 1e-9) continue;
                    if (Math.Abs(px * dy - py * dx) / lengthUm > CutEpsUm) continue;
                    (splits ??= new List<double>()).Add(t);
                }
        }
        // Repeated parameters can stay in the list; they produce zero-length spans, which
        // ExposedLengthUm drops.
        if (splits is null) return new List<double>();
        splits.Sort();
        return splits;
    }

    /// <summary>
    /// Exposure is decided at the span's midpoint by probing 0.1 mm to each side along the edge
    /// normal. The first probe outside the member's own net decides the result: if any other slice
    /// member covers that point, the span is shared and returns 0; otherwise it is exposed.
    /// </summary>
    private static double ExposedLengthUm(Point64 a, double dx, double dy, double lengthUm,
        double from, double to, SliceMember self, List<SliceMember> all, FaceCollector? collector, double areaPerUm)
    {
        double spanUm = (to - from) * lengthUm;
        if (spanUm < 1) return 0;

        double mid = (from + to) / 2;
        double x = a.X + dx * mid, y = a.Y + dy * mid;
        double nx = -dy / lengthUm * ProbeUm, ny = dx / lengthUm * ProbeUm;
        for (int sign = 1; sign >= -1; sign -= 2)
        {
            double px = x + nx * sign, py = y + ny * sign;
            // This side is the member's own interior, so the other side is tried.
            if (self.Contains(px, py)) continue;
            foreach (var other in all)
                if (!ReferenceEquals(other, self) && other.Contains(px, py)) return 0;

            // Only formwork-counted members have a collector, which records the span with its
            // area.
            collector?.AddSide(a.X + dx * from, a.Y + dy * from, a.X + dx * to, a.Y + dy * to, spanUm * areaPerUm);
            return spanUm;
        }
        // Both probes fall inside the member, as with a sliver thinner than the probe distance, so
        // nothing is counted.
        return 0;
    }

    /// <summary>
    /// At level z, bottom faces are where the slab above has solid and the slab below does not, and
    /// top faces are the reverse.
    /// </summary>
    private static void Horizontal(Slab below, Slab above, double z, QuantityOptions options,
        Dictionary<Guid, FormworkTotals> formwork, Dictionary<Guid, FaceCollector> faces, SolidTotals solid)
    {
        // At or below GL, bottom faces rest on ground and are counted only with
        // CountGroundContactBottom.
        if (above.Solid.Count > 0 && (z > options.GlLevelMm || options.CountGroundContactBottom))
            Spread(below.Solid.Count == 0 ? above.Solid : Clipper.Difference(above.Solid, below.Solid, FillRule.NonZero),
                above.Members, formwork, faces, isBottom: true, solid);
        if (below.Solid.Count > 0)
            Spread(above.Solid.Count == 0 ? below.Solid : Clipper.Difference(below.Solid, above.Solid, FillRule.NonZero),
                below.Members, formwork, faces, isBottom: false, solid);
    }

    /// <summary>
    /// The whole region is added to the solid totals and then handed out greedily to members in
    /// priority order; the share of members that do not count formwork is taken back off the solid
    /// totals.
    /// </summary>
    private static void Spread(Paths64 region, List<SliceMember> members, Dictionary<Guid, FormworkTotals> formwork,
        Dictionary<Guid, FaceCollector> faces, bool isBottom, SolidTotals solid)
    {
        if (region.Count == 0 || members.Count == 0) return;
        double regionArea = AreaMm2(region) / SquareMmPerSquareM;
        if (isBottom) solid.Bottom += regionArea; else solid.Top += regionArea;
        var remaining = region;
        foreach (var member in members)
        {
            if (remaining.Count == 0) break;
            var intersected = Clipper.Intersect(remaining, member.Net, FillRule.NonZero);
            double area = AreaMm2(intersected) / SquareMmPerSquareM;
            if (area <= 0) continue;
            if (member.CountFormwork)
            {
                // Only bottom faces are given to the face collector; top faces are counted as area
                // only.
                if (isBottom) { formwork[member.Id].Bottom += area; faces[member.Id].AddBottom(intersected); }
                else formwork[member.Id].Top += area;
            }
            else if (isBottom) solid.Bottom -= area; else solid.Top -= area;
            remaining = Clipper.Difference(remaining, member.Net, FillRule.NonZero);
        }
    }

    /// <summary>subject のうち covers のいずれにも覆われない面積 [m²]。</summary>
    public static double UncoveredAreaM2(IReadOnlyList<Pt> subject, IEnumerable<IReadOnlyList<Pt>> covers)
    {
        // A subject with fewer than three points has no area; covers with fewer than three points
        // are ignored.
        if (subject.Count < 3) return 0;
        var subjectPaths = ToPaths(subject);
        var union = new Paths64();
        foreach (var cover in covers)
            if (cover.Count >= 3) union.AddRange(ToPaths(cover));
        if (union.Count == 0) return AreaMm2(subjectPaths) / SquareMmPerSquareM;
        var remaining = Clipper.Difference(subjectPaths, Clipper.Union(union, FillRule.NonZero), FillRule.NonZero);
        return remaining.Count == 0 ? 0 : AreaMm2(remaining) / SquareMmPerSquareM;
    }

    /// <summary>
    /// Points are rounded to whole micrometres.
    /// </summary>
    private static Paths64 ToPaths(IReadOnlyList<Pt> outline)
    {
        var path = new Path64(outline.Count);
        foreach (var p in outline)
            path.Add(new Point64((long)Math.Round(p.X * Scale), (long)Math.Round(p.Y * Scale)));
        // Paths are reversed when their signed area isn't positive, so every outline enters with
        // the same winding and NonZero unions of overlapping outlines fill correctly.
        if (!Clipper.IsPositive(path)) path.Reverse();
        return new Paths64 { path };
    }

    // 面積は符号付き。mm² への変換で abs を取る
    private static double AreaMm2(Paths64 paths) => Math.Abs(Clipper.Area(paths)) / AreaScale;

    /// <summary>
    /// A prism ready for clipping. Its bounds stay in millimetres from the outline and are compared
    /// only with other Work bounds.
    /// </summary>
    private sealed class Work
    {
        public Prism Prism { get; }
        public Paths64 Paths { get; }
        public Bounds Bounds { get; }
        public Work(Prism prism, Paths64 paths) { Prism = prism; Paths = paths; Bounds = Bounds.Of(prism.Outline); }
    }

    /// <summary>
    /// One slice's result: the union of all active members after void removal, and each member's
    /// net piece in priority order.
    /// </summary>
    private sealed class Slab
    {
        public Paths64 Solid { get; }
        public List<SliceMember> Members { get; }
        public Slab(Paths64 solid, List<SliceMember> members) { Solid = solid; Members = members; }
        public static Slab Empty { get; } = new(new Paths64(), new List<SliceMember>());
    }

    /// <summary>
    /// A member's net region in one slice, with a micrometre bounding box for fast rejection.
    /// </summary>
    private sealed class SliceMember
    {
        private readonly double _minX, _minY, _maxX, _maxY;

        public Guid Id { get; }
        public Paths64 Net { get; }
        public bool CountFormwork { get; }

        public SliceMember(Guid id, Paths64 net, bool countFormwork)
        {
            Id = id; Net = net; CountFormwork = countFormwork;
            // With an empty net the box stays inverted, so Overlaps and Contains always return
            // false.
            _minX = _minY = double.MaxValue;
            _maxX = _maxY = double.MinValue;
            foreach (var path in net)
                foreach (var p in path)
                {
                    if (p.X < _minX) _minX = p.X;
                    if (p.X > _maxX) _maxX = p.X;
                    if (p.Y < _minY) _minY = p.Y;
                    if (p.Y > _maxY) _maxY = p.Y;
                }
        }

        public bool Overlaps(double minX, double minY, double maxX, double maxY)
            => _minX <= maxX && minX <= _maxX && _minY <= maxY && minY <= _maxY;

        /// <summary>
        /// Even-odd ray crossing over all paths, so a point inside a hole counts as outside.
        /// </summary>
        public bool Contains(double x, double y)
        {
            if (x < _minX || x > _maxX || y < _minY || y > _maxY) return false;
            bool inside = false;
            foreach (var path in Net)
            {
                for (int i = 0, j = path.Count - 1; i < path.Count; j = i++)
                {
                    double xi = path[i].X, yi = path[i].Y, xj = path[j].X, yj = path[j].Y;
                    if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
                }
            }
            return inside;
        }
    }

    private readonly record struct Bounds(double MinX, double MinY, double MaxX, double MaxY)
    {
        public static Bounds Of(IReadOnlyList<Pt> outline) => new(
            outline.Min(p => p.X), outline.Min(p => p.Y), outline.Max(p => p.X), outline.Max(p => p.Y));
        /// <summary>
        /// At least one item is needed for Min and Max; ProcessSlice calls this only when voids are
        /// active.
        /// </summary>
        public static Bounds Of(IEnumerable<Bounds> items)
        {
            var all = items.ToList();
            return new(all.Min(b => b.MinX), all.Min(b => b.MinY), all.Max(b => b.MaxX), all.Max(b => b.MaxY));
        }
        public Bounds Union(Bounds other) => new(
            Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY), Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
        public bool Intersects(Bounds other)
            => MinX <= other.MaxX && other.MinX <= MaxX && MinY <= other.MaxY && other.MinY <= MaxY;
    }

    /// <summary>
    /// Gross comes from the full prism, and Net is summed slice by slice or set to Gross for
    /// non-deducting members.
    /// </summary>
    private sealed class Totals { public double Gross, Net; }
    private sealed class FormworkTotals { public double Side, Bottom, Top; }
    /// <summary>
    /// Side segments are keyed by rounded endpoints, ordered so that the edge's direction does not
    /// matter. The same plan edge found in several slices becomes one segment with summed area.
    /// Bottom regions are unioned only when Build runs.
    /// </summary>
    private sealed class FaceCollector
    {
        private readonly Dictionary<(long, long, long, long), int> _index = new();
        private readonly List<Segment> _sides = new();
        private readonly Paths64 _bottoms = new();
        public void AddSide(double ax, double ay, double bx, double by, double areaM2)
        {
            long x1 = (long)Math.Round(ax), y1 = (long)Math.Round(ay), x2 = (long)Math.Round(bx), y2 = (long)Math.Round(by);
            if (x1 == x2 && y1 == y2) return;
            // Example: (5,0)→(0,0) and (0,0)→(5,0) both give the key (0,0,5,0).
            var key = x1 < x2 || (x1 == x2 && y1 < y2) ? (x1, y1, x2, y2) : (x2, y2, x1, y1);
            if (_index.TryGetValue(key, out int i))
            {
                _sides[i] = _sides[i] with { AreaM2 = _sides[i].AreaM2 + areaM2 };
                return;
            }
            _index[key] = _sides.Count;
            _sides.Add(new Segment(new Pt(x1 / Scale, y1 / Scale), new Pt(x2 / Scale, y2 / Scale), areaM2));
        }
        public void AddBottom(Paths64 region) => _bottoms.AddRange(region);
        public FormworkFaces Build()
        {
            var bottoms = new List<IReadOnlyList<Pt>>();
            if (_bottoms.Count > 0)
                foreach (var path in Clipper.Union(_bottoms, FillRule.NonZero))
                {
                    var loop = new List<Pt>(path.Count);
                    foreach (var p in path) loop.Add(new Pt(p.X / Scale, p.Y / Scale));
                    bottoms.Add(loop);
                }
            return new FormworkFaces(_sides, bottoms);
        }
    }
    /// <summary>
    /// Exposed-face areas of the whole solid that are not attributed to any formwork-counted
    /// member.
    /// </summary>
    private sealed class SolidTotals { public double Side, Bottom, Top; }
    /// <summary>
    /// Overlap volume in m³ and the height in m summed over the slices where the overlap occurs.
    /// </summary>
    private sealed class OverlapTotals { public double VolumeM3, HeightM; }
}
