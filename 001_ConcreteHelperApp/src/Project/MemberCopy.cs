using System.Drawing;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Project;

/// <summary>Rules for duplicating members onto another page/floor.</summary>
public static class MemberCopy
{
    /// <summary>Same calibration → copy in place; both calibrated → align by the
    /// building transform; either missing → copy in place, menu disabled upstream.</summary>
    public static CopyPlacement PlacementFor(PageCalibration? from, PageCalibration? to)
    {
        // Either page uncalibrated or unaligned, or both pages sharing one calibration object,
        // leaves points where they were; only two distinct aligned calibrations get mapped.
        if (from is null || !from.IsAligned || to is null || !to.IsAligned
            || ReferenceEquals(from, to))
        {
            return CopyPlacement.SamePosition;
        }
        return CopyPlacement.Aligned;
    }

    /// <summary>Raw page pt of the source page → raw page pt of the target page,
    /// via mm/building. Identity when either page lacks calibration.</summary>
    public static PointF MapPoint(PointF raw, PageCalibration from, PageCalibration to)
    {
        // A point the source calibration cannot convert to mm comes back unchanged rather than
        // failing the copy.
        if (from.ToMm(raw) is not { } mm)
        {
            return raw;
        }
        var building = from.Transform.ToBuilding(new Pt(mm.X, mm.Y));
        var onTarget = to.Transform.ToPage(building);
        // If the target cannot convert back from mm, the raw source point is kept as is.
        return to.FromMm(new PointF((float)onTarget.X, (float)onTarget.Y)) ?? raw;
    }

    /// <summary>Clones members with fresh ids, page/floor/copy rules applied.
    /// Parent links follow the clone when the parent moved too; otherwise they
    /// are cut (the copy stands alone) and counted for the receipt.</summary>
    public static List<Member> Clone(
        IReadOnlyList<Member> sources, PdfDocumentSource target, int page,
        Guid? floorId, PageCalibration? from, PageCalibration? to,
        out int unlinked)
    {
        var placement = PlacementFor(from, to);
        var clones = new List<Member>(sources.Count);
        // Maps each source id to its clone id so parent links can be redirected once every clone
        // exists.
        var idMap = new Dictionary<Guid, Guid>();

        foreach (var source in sources)
        {
            var clone = source.Clone();
            clone.DrawingId = target.Id;
            clone.PageIndex = page;
            if (floorId is { } floor)
            {
                clone.FloorId = floor;
            }
            // The null checks only satisfy the compiler; Aligned already implies both calibrations
            // are present.
            if (placement == CopyPlacement.Aligned && from is not null && to is not null)
            {
                for (int i = 0; i < clone.Points.Count; i++)
                {
                    clone.Points[i] = MapPoint(clone.Points[i], from, to);
                }
            }
            // A duplicate source id overwrites the earlier entry, so children link to the last
            // clone made from it.
            idMap[source.Id] = clone.Id;
            clones.Add(clone);
        }

        // Links are resolved in a second pass because a parent may come after its child in the
        // source list.
        unlinked = 0;
        foreach (var clone in clones)
        {
            if (clone.ParentMemberId is { } parent)
            {
                if (idMap.TryGetValue(parent, out var newParent))
                {
                    clone.ParentMemberId = newParent;
                }
                else
                {
                    // A parent outside the copied set is dropped, so a copy never points back at a
                    // member on the original page.
                    clone.ParentMemberId = null;
                    unlinked++;
                }
            }
        }

        return clones;
    }
}
