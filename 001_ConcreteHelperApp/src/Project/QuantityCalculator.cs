using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using MemberPrism = ConcreteHelper.Quantity.Prism;
using Point = ConcreteHelper.Quantity.Pt;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Project;

/// <summary>
/// Turns members into prisms and runs the single-space quantity engine, caching per space.
/// </summary>
public sealed class QuantityCalculator
{
    private readonly ConcreteProject _project;
    private readonly Dictionary<CoordinateSpace, QuantityResult> _cache = new();
    private readonly Dictionary<Guid, MemberFaces> _faceCache = new();

    /// <summary>a calculator bound to the given project.</summary>
    public QuantityCalculator(ConcreteProject project)
    {
        _project = project;
    }

    /// <summary>Invalidates the cached quantities (call after any change).</summary>
    public void Invalidate()
    {
        _cache.Clear();
        _faceCache.Clear();
    }

    /// <summary>The quantities for one build's space, computing (and caching) them on demand.</summary>
    public QuantityResult ForSpace(CoordinateSpace space)
    {
        if (_cache.TryGetValue(space, out var cached))
        {
            return cached;
        }

        // Calculate may return null, and the null is cached too, so a space with no calibrated
        // member is not recomputed until Invalidate.
        return _cache[space] = Calculate(space);
    }

    /// <summary>The engine result that covers this member, if any was computed.</summary>
    private QuantityResult? ResultFor(Member member)
    {
        var doc = DrawingOf(member);
        return doc is null ? null : ForSpace(_project.SpaceOf(doc, member.PageIndex));
    }

    /// <summary>The drawing a member belongs to.</summary>
    private PdfDocumentSource? DrawingOf(Member member) =>
        _project.Drawings.FirstOrDefault(d => d.Id == member.DrawingId);

    /// <summary>Builds the prisms for one space and runs the engine.</summary>
    private QuantityResult? Calculate(CoordinateSpace space)
    {
        var concretePrisms = new List<MemberPrism>();
        var voidPrisms = new List<MemberPrism>();
        var any = false;

        foreach (var m in _project.Members)
        {
            var doc = DrawingOf(m);
            // Only members whose drawing page maps to this space go into this run. Members of
            // other spaces cannot overlap them.
            if (doc is null || _project.SpaceOf(doc, m.PageIndex) != space)
            {
                continue;
            }

            var cal = _project.TryGetCalibration(doc, m.PageIndex);
            if (cal is null || !cal.IsCalibrated)
            {
                continue;
            }

            // any is set before the outline and level checks, so a space whose calibrated members
            // are all degenerate still yields an engine result rather than null.
            any = true;
            var outline = ToSpace(MemberGeometry.OutlineMm(m, cal), cal.Transform);
            // Fewer than three points encloses no area, so no prism is built.
            if (outline.Count < 3)
            {
                continue;
            }

            var (bottom, top) = MemberGeometry.AbsoluteLevels(m, _project.FindFloor(m.FloorId));
            // A member with zero or negative height would give a zero or negative prism, so it is
            // skipped.
            if (top <= bottom)
            {
                continue;
            }

            if (m.IsVoid)
            {
                voidPrisms.Add(new MemberPrism
                {
                    Id = m.Id,
                    Outline = outline,
                    BottomMm = bottom,
                    TopMm = top,
                    FaceAreaM2 = MemberGeometry.FaceAreaM2(m, cal),
                });
            }
            else
            {
                var kind = _project.FindKind(m.KindId);
                concretePrisms.Add(new MemberPrism
                {
                    Id = m.Id,
                    Outline = outline,
                    BottomMm = bottom,
                    TopMm = top,
                    Priority = kind?.Priority ?? int.MaxValue,
                    Order = m.Order,
                    Deduct = m.ParticipatesInDeduction,
                    CountFormwork = CountsFormwork(m),
                });
            }
        }

        if (!any)
        {
            return null;
        }

        var opts = new QuantityOptions
        {
            ToleranceMm = _project.ToleranceMm,
            MinVoidFaceAreaM2 = _project.MinVoidFaceAreaM2,
            GlLevelMm = _project.GlLevelMm,
            CountGroundContactBottom = _project.CountGroundContactBottom,
            CountUndergroundSides = _project.CountUndergroundSides,
        };
        return QuantityEngine.Compute(concretePrisms, voidPrisms, opts);
    }

    /// <summary>Whether a member's form-work takes part: its own flag, and a counted form-work type.</summary>
    public bool CountsFormwork(Member member) =>
        member.CountFormwork && (_project.FormworkTypeOf(member)?.Counted ?? true);

    /// <summary>Maps a calibrated outline to the building grid; left untouched in a native space.</summary>
    private static List<Point> ToSpace(List<Point> outline, BuildingTransform transform)
    {
        // A page not aligned to a building grid keeps its native coordinates. Otherwise the points
        // are rewritten in place, so callers must pass a list they own.
        if (!transform.IsAligned)
        {
            return outline;
        }

        for (var i = 0; i < outline.Count; i++)
        {
            outline[i] = transform.ToBuilding(outline[i]);
        }

        return outline;
    }

    /// <summary>The total quantity of one member, with its contribution to the page.</summary>
    public MemberQuantity Of(Member member)
    {
        var doc = _project.Drawings.FirstOrDefault(d => d.Id == member.DrawingId);
        var cal = doc is null ? null : _project.TryGetCalibration(doc, member.PageIndex);

        if (member.IsVoid)
        {
            var raw = MemberGeometry.VolumeM3(member, cal);
            // A void reports its raw volume as both gross and deducted, with zero net, so it never
            // adds concrete.
            return new MemberQuantity(raw, raw, 0, 0, 0);
        }

        var adjust = member.ConcreteAdjustmentM3;
        var furring = FurringM3Of(member);

        // DirectArea members, and members the engine did not compute, fall through to their own
        // geometric volume with nothing deducted.
        if (doc != null && member.Shape != ShapeKind.DirectArea)
        {
            var result = ResultFor(member);
            if (result != null && result.Volumes.TryGetValue(member.Id, out var v))
            {
                var count = member.Count;
                // The engine volumes are per single member, so they are multiplied by Count. The
                // adjustment and furring are not multiplied.
                return new MemberQuantity(v.GrossM3 * count, v.DeductedM3 * count, v.NetM3 * count, adjust, furring);
            }
        }

        var directVolume = MemberGeometry.VolumeM3(member, cal);
        return new MemberQuantity(directVolume, 0, directVolume, adjust, furring);
    }

    /// <summary>The form-work area of one member: the counted sides and the bottom.</summary>
    public MemberFormwork FormworkOf(Member member)
    {
        if (member.IsVoid)
        {
            return new MemberFormwork(0, 0, 0, 0, false);
        }

        var areas = FormworkAreaOf(member);
        // Without engine areas, the member's manual area and adjustment are returned as they are,
        // with zero sides and bottom.
        if (!areas.Automatic)
        {
            return areas;
        }

        var faces = FacesOf(member);
        // In automatic mode the side total comes from the per-face flags, so faces given an
        // uncounted type drop out of the engine's side area.
        var side = faces.Sides.Where(f => f.Counted).Sum(f => f.AreaM2);
        // Uses the face bottom flag and area, not the engine's bottom figure directly.
        var bottom = faces.BottomCounted ? faces.BottomM2 : 0d;

        return new MemberFormwork(side, bottom, areas.ManualM2, areas.AdjustmentM2, true);
    }

    /// <summary>The engine's form-work areas of a member, with its manual area and adjustment.</summary>
    private MemberFormwork FormworkAreaOf(Member member)
    {
        var manual = ManualFormworkOf(member);
        var adjustment = AdjustmentOf(member);

        if (member.ParticipatesInDeduction)
        {
            var result = ResultFor(member);
            if (result is not null && result.Formwork.TryGetValue(member.Id, out var net))
            {
                return new MemberFormwork(net.SideM2, net.BottomM2, manual, adjustment, true);
            }
        }

        return new MemberFormwork(0, 0, manual, adjustment, false);
    }

    /// <summary>The directly-entered form-work area, counted only when the member counts it.</summary>
    private double ManualFormworkOf(Member member) =>
        CountsFormwork(member) ? member.DirectFormworkM2 : 0;

    /// <summary>The member's form-work adjustment, counted only when the member counts form-work.</summary>
    private double AdjustmentOf(Member member) =>
        CountsFormwork(member) ? member.FormworkAdjustmentM2 : 0;

    /// <summary>The net sides and bottom of a member, each face carrying the index of the outline edge it lies on.</summary>
    public MemberFaces FacesOf(Member member)
    {
        // Faces are cached by member id. Invalidate must run after any edit, or stale faces and
        // edge indices are returned.
        if (_faceCache.TryGetValue(member.Id, out var cached))
        {
            return cached;
        }

        return _faceCache[member.Id] = BuildFaces(member);
    }

    /// <summary>Computes the faces, pairing each net side with the edge it sits on.</summary>
    private MemberFaces BuildFaces(Member member)
    {
        // Voids and members left out of the deduction get no faces, so their face-based form-work,
        // shares and furring are all zero.
        if (member.IsVoid || !member.ParticipatesInDeduction)
        {
            return MemberFaces.Empty;
        }

        var result = ResultFor(member);
        if (result is null || !result.Faces.TryGetValue(member.Id, out var faces))
        {
            return MemberFaces.Empty;
        }

        var outline = OutlineInSpace(member);
        var isCircle = member.Shape == ShapeKind.Circle;

        var sides = new List<FormworkFace>(faces.Sides.Count);
        foreach (var side in faces.Sides)
        {
            // A circle's sides all share face index 0. Other shapes find the edge under each
            // side's midpoint, e.g. a side from (0,0) to (1000,0) is matched at (500,0).
            var index = isCircle ? 0 : FaceIndexOf(outline, new Point((side.A.X + side.B.X) / 2, (side.A.Y + side.B.Y) / 2));
            sides.Add(new FormworkFace(side, index, TypeOfFace(member, index)));
        }

        // The bottom area is the engine's net bottom for this member, or 0 when the engine has
        // none.
        return new MemberFaces(sides, TypeOfFace(member, FaceFormwork.Bottom), FormworkAreaOf(member).BottomM2, faces.Bottoms);
    }

    /// <summary>The form-work type of a face: its own assignment, else the member's.</summary>
    private FormworkType? TypeOfFace(Member member, int faceIndex)
    {
        // -2 means no outline edge was matched, so per-face assignments are skipped and the
        // member's own type is used. -1 is the index asked for the bottom face.
        if (faceIndex != -2)
        {
            var face = member.FaceFormworkTypes.FirstOrDefault(f => f.FaceIndex == faceIndex);
            if (face is not null)
            {
                var type = _project.FormworkTypes.FirstOrDefault(t => t.Id == face.FormworkTypeId);
                if (type is not null)
                {
                    return type;
                }
            }
        }

        return _project.FormworkTypeOf(member);
    }

    /// <summary>A member's outline mapped into the space its drawing is in.</summary>
    private List<Point> OutlineInSpace(Member member)
    {
        var doc = DrawingOf(member);
        var cal = doc is null ? null : _project.TryGetCalibration(doc, member.PageIndex);
        if (cal is null)
        {
            return new List<Point>();
        }

        return ToSpace(MemberGeometry.OutlineMm(member, cal), cal.Transform);
    }

    /// <summary>The outline edge a point falls on, within half a millimetre; -2 when none does.</summary>
    private static int FaceIndexOf(IReadOnlyList<Point> outline, Point point)
    {
        // Starts at -2 with a 0.5 mm limit. An edge must be strictly nearer than the best so far,
        // so on a tie the earlier edge wins.
        var best = -2;
        var bestDist = 0.5;
        for (var i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            // The modulo closes the outline, so the last point pairs with the first.
            var b = outline[(i + 1) % outline.Count];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var len2 = dx * dx + dy * dy;
            // Degenerate edges (repeated points) are skipped to avoid dividing by a zero length.
            if (len2 < 1e-12)
            {
                continue;
            }

            // t is the midpoint's position along the edge, 0 at a and 1 at b. Points beyond either
            // end, allowing 1e-6 for rounding, are not on this edge.
            var t = ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / len2;
            if (t < -1e-6 || t > 1 + 1e-6)
            {
                continue;
            }

            // Cross product over edge length gives the perpendicular distance. E.g. a point 0.3 mm
            // off a 1000 mm edge gives 300/1000 = 0.3.
            var dist = Math.Abs((point.X - a.X) * dy - (point.Y - a.Y) * dx) / Math.Sqrt(len2);
            if (dist >= bestDist)
            {
                continue;
            }

            bestDist = dist;
            best = i;
        }

        return best;
    }

    /// <summary>a member's counted form-work areas, grouped by form-work type.</summary>
    public IReadOnlyList<FormworkShare> FormworkSharesOf(Member member)
    {
        var faces = FacesOf(member);
        var byType = new Dictionary<Guid, FormworkShare>();

        foreach (var f in faces.Sides)
        {
            Add(f.Type, f.AreaM2, 0, 0, 0);
        }

        // The bottom share is added only when positive, and goes to the bottom face's type.
        if (faces.BottomM2 > 0)
        {
            Add(faces.BottomType, 0, faces.BottomM2, 0, 0);
        }

        var type = _project.FormworkTypeOf(member);
        var manual = ManualFormworkOf(member);
        var adjust = AdjustmentOf(member);

        // Manual area and adjustment are both credited to the member's own form-work type.
        if (manual != 0 || adjust != 0)
        {
            Add(type, 0, 0, manual, adjust);
        }

        // Types whose parts all sum to zero are dropped.
        return byType.Values.Where(v => v.TotalM2 != 0).ToList();

        void Add(FormworkType? t, double side, double bot, double manual, double adjust)
        {
            // Uncounted types contribute nothing. A null type is still kept, under Guid.Empty.
            if (t is { Counted: false })
            {
                return;
            }

            var key = t?.Id ?? Guid.Empty;
            var current = byType.TryGetValue(key, out var v) ? v : new FormworkShare(t, 0, 0, 0, 0);
            byType[key] = current with
            {
                SideM2 = current.SideM2 + side,
                BottomM2 = current.BottomM2 + bot,
                ManualM2 = current.ManualM2 + manual,
                AdjustmentM2 = current.AdjustmentM2 + adjust,
            };
        }
    }

    /// <summary>The furring volume a member adds to the concrete: its counted form-work area times the furring depth.</summary>
    public double FurringM3Of(Member member)
    {
        if (member.IsVoid)
        {
            return 0;
        }

        double volume = 0;
        foreach (var share in FormworkSharesOf(member))
        {
            if (share.Type is { FurringMm: > 0 } type)
            {
                // Each type's area is multiplied by its furring depth in metres. E.g. 12 m² with
                // 20 mm furring gives 12 × 0.02 = 0.24 m³.
                volume += share.TotalM2 * type.FurringMm / 1000.0;
            }
        }

        return volume;
    }

    /// <summary>the furring volume across the whole project.</summary>
    public double ProjectFurringM3() => _project.ConcreteMembers.Sum(FurringM3Of);

    /// <summary>the project's net form-work area, including every member's adjustment.</summary>
    public double ProjectFormworkM2() =>
        _project.ConcreteMembers.Sum(m => FormworkOf(m).TotalM2) + _project.AdjustmentTotalM2;

    /// <summary>form-work area of one PDF page: the members on it.</summary>
    public double PageFormworkM2(PdfDocumentSource? doc, int page)
    {
        if (doc is null)
        {
            return 0;
        }

        return _project.MembersOn(doc, page)
            .Where(m => !m.IsVoid)
            .Sum(m => FormworkOf(m).TotalM2);
    }

    /// <summary>the overlaps involving one member, for highlighting.</summary>
    public IReadOnlyList<Overlap> OverlapsFor(Member member)
    {
        var result = ResultFor(member);
        return result is null
            ? Array.Empty<Overlap>()
            : result.Overlaps.Where(o => o.DeductedId == member.Id || o.DeductedById == member.Id).ToList();
    }

    /// <summary>net concrete volume of one PDF page: the members on it.</summary>
    public double PageNetM3(PdfDocumentSource? doc, int page)
    {
        if (doc is null)
        {
            return 0;
        }

        return _project.MembersOn(doc, page)
            .Where(m => !m.IsVoid)
            .Sum(m => Of(m).TotalM3);
    }

    /// <summary>
    /// The part of a member's top face no concrete member rests on, in m², with the covering members.
    /// Zero for void members and members that don't take part in the deduction.
    /// </summary>
    public (double AreaM2, IReadOnlyList<Member> Covering) UncoveredTopOf(Member member)
    {
        if (member.IsVoid || !member.ParticipatesInDeduction)
        {
            return (0, Array.Empty<Member>());
        }

        var doc = DrawingOf(member);
        if (doc is null)
        {
            return (0, Array.Empty<Member>());
        }

        var cal = _project.TryGetCalibration(doc, member.PageIndex);
        if (cal is null || !cal.IsCalibrated)
        {
            return (0, Array.Empty<Member>());
        }

        var space = _project.SpaceOf(doc, member.PageIndex);
        var (_, top) = MemberGeometry.AbsoluteLevels(member, _project.FindFloor(member.FloorId));
        // At least 1 mm of tolerance is kept, so a zero project tolerance still matches members
        // whose bottom sits exactly on this top.
        var tolerance = Math.Max(1.0, _project.ToleranceMm);

        var covering = new List<Member>();
        var polys = new List<IReadOnlyList<Point>>();
        foreach (var m in _project.ConcreteMembers)
        {
            // Compares by reference, so the member never counts as covering itself.
            if (ReferenceEquals(m, member))
            {
                continue;
            }

            var otherDoc = DrawingOf(m);
            if (otherDoc is null || _project.SpaceOf(otherDoc, m.PageIndex) != space)
            {
                continue;
            }

            // Only members whose bottom level lies within tolerance of this member's top count as
            // resting on it.
            if (Math.Abs(MemberGeometry.AbsoluteLevels(m, _project.FindFloor(m.FloorId)).Item1 - top) > tolerance)
            {
                continue;
            }

            var otherCal = _project.TryGetCalibration(otherDoc, m.PageIndex);
            // Unlike the engine run, a covering member needs only a calibration object, not one
            // that is marked calibrated.
            if (otherCal is null)
            {
                continue;
            }

            var outline = ToSpace(MemberGeometry.OutlineMm(m, otherCal), otherCal.Transform);
            if (outline.Count < 3)
            {
                continue;
            }

            covering.Add(m);
            polys.Add(outline);
        }

        // With no candidate covering members this returns zero, not the full top area.
        if (covering.Count == 0)
        {
            return (0, Array.Empty<Member>());
        }

        var ownOutline = ToSpace(MemberGeometry.OutlineMm(member, cal), cal.Transform);
        return (QuantityEngine.UncoveredAreaM2(ownOutline, polys), covering);
    }

    /// <summary>the project's total net concrete volume.</summary>
    public double ProjectNetM3() =>
        _project.ConcreteMembers.Sum(m => Of(m).TotalM3) + _project.ConcreteAdjustmentTotalM3;

    /// <summary>the concrete adjustment included in the project's net volume.</summary>
    public double ProjectConcreteAdjustmentM3() =>
        _project.ConcreteMembers.Sum(m => Of(m).AdjustmentM3) + _project.ConcreteAdjustmentTotalM3;

    /// <summary>the project's total volume removed by deductions.</summary>
    public double ProjectDeductedM3() => _project.ConcreteMembers.Sum(m => Of(m).DeductedM3);
}
