/*
 * Builds a printable cross-section from a cut line drawn between two points on a calibrated PDF
 * page. Build converts both points to millimetres and into building coordinates. It then visits
 * every project member in the same coordinate space, transforms its outline the same way, and cuts
 * it with SectionCut.Intervals to get spans along the line. Each span becomes a SectionBox
 * carrying the member's absolute bottom and top levels. The boxes are sorted into drawing order
 * and returned with the GL and floor reference lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Project;

/// <summary>計算書に載せる 1 本の箱。</summary>
public sealed record SectionBox(
    Guid MemberId, string Name, string KindName, string FloorName,
    Color Color, bool IsVoid, double FromMm, double ToMm, double BottomMm, double TopMm)
{
    public double WidthMm => ToMm - FromMm;
    public double HeightMm => TopMm - BottomMm;

    public string Describe()
        => $"{Name}（{FloorName}・{KindName}{(IsVoid ? "・開口" : "")}）　" +
           $"下端 {Level(BottomMm)}　上端 {Level(TopMm)}　H {HeightMm:#,0} mm　" +
           $"見え幅 {WidthMm / 1000.0:0.000} m";

    /// <summary>
    /// Zero prints as "±0", and other values always carry a sign: 1500 gives "+1,500" and -300
    /// gives "-300".
    /// </summary>
    private static string Level(double mm) => mm == 0 ? "±0" : $"{mm:+#,0;-#,0}";
}

/// <summary>
/// 基準線（GL または各階の FL）と、その高さ。
/// </summary>
public sealed record SectionLevel(string Name, double LevelMm, bool IsGround);

/// <summary>計算書にするひと区画ぶんの全部（立面／断面を問わない）。</summary>
public sealed record SectionModel(
    string Origin, double LengthMm, double GlLevelMm,
    IReadOnlyList<SectionBox> Boxes, IReadOnlyList<SectionLevel> Levels)
{
    /// <summary>何も載らなかった区画（入力ミスでも目に入るように、呼出し側が見分けられるようにする）。</summary>
    public bool IsEmpty => Boxes.Count == 0;

    /// <summary>区画に載った部材の数。</summary>
    public int MemberCount => Boxes.Select(b => b.MemberId).Distinct().Count();

    /// <summary>
    /// The range always includes GL, so with GL 0 and boxes spanning -500 to 6000 it runs from -500
    /// to 6000.
    /// </summary>
    public double MinLevelMm => Boxes.Count == 0 ? GlLevelMm : Math.Min(GlLevelMm, Boxes.Min(b => b.BottomMm));
    /// <summary>
    /// With no boxes the top falls back to GL plus 3000 mm, so the range never has zero height.
    /// </summary>
    public double MaxLevelMm => Boxes.Count == 0 ? GlLevelMm + 3000 : Math.Max(GlLevelMm, Boxes.Max(b => b.TopMm));
}

/// <summary>
/// 計算書の面を作る関数。ページ上の 2 点で決めた切断線に沿って、同じ座標空間にある部材を切り出す。
/// </summary>
public static class SectionBuilder
{
    /// <summary>図面座標を建物座標へ（建物の向きが設定されていないときはそのまま）。</summary>
    private static Pt ToSpace(Pt point, BuildingTransform transform)
        => transform.IsAligned ? transform.ToBuilding(point) : point;

    /// <summary>
    /// 2 点で指定した切断線で、同じ座標空間にある部材をすべて切り、箱と基準線を並べた面を作る。
    /// 較正されていないページや、2 点が近すぎるときは null。
    /// </summary>
    public static SectionModel Build(ConcreteProject project, PdfDocumentSource doc, int page,
        PointF pdfA, PointF pdfB)
    {
        var calibration = project.TryGetCalibration(doc, page);
        // Without calibration the points cannot be converted to millimetres, so no section exists.
        if (calibration is not { IsCalibrated: true })
        {
            return null;
        }

        var a = calibration.ToMm(pdfA);
        var b = calibration.ToMm(pdfB);
        if (a is null || b is null)
        {
            return null;
        }
        // The endpoints go through the same transform as member outlines, so the cut line and the
        // outlines share one coordinate system.
        var pointA = ToSpace(new Pt(a.Value.X, a.Value.Y), calibration.Transform);
        var pointB = ToSpace(new Pt(b.Value.X, b.Value.Y), calibration.Transform);
        // The section length in mm, measured after the building transform is applied.
        double lengthMm = (pointB - pointA).Length;
        // Points less than 1 mm apart cannot define a direction for the cut.
        if (lengthMm < 1)
        {
            return null;
        }

        var space = project.SpaceOf(doc, page);
        var collected = new List<(SectionBox box, int kindPriority, int memberOrder)>();

        foreach (var member in project.Members)
        {
            var memberDoc = project.Drawings.FirstOrDefault(d => d.Id == member.DrawingId);
            // A member can sit on another page or drawing, as long as that page maps to the same
            // space as the cut.
            if (memberDoc is null || project.SpaceOf(memberDoc, member.PageIndex) != space)
            {
                continue;
            }
            var memberCalibration = project.TryGetCalibration(memberDoc, member.PageIndex);
            if (memberCalibration is not { IsCalibrated: true })
            {
                continue;
            }
            var outline = MemberGeometry.OutlineMm(member, memberCalibration);
            // An outline needs at least three vertices to enclose an area.
            if (outline.Count < 3)
            {
                continue;
            }
            for (int i = 0; i < outline.Count; i++)
            {
                outline[i] = ToSpace(outline[i], memberCalibration.Transform);
            }

            var floor = project.FindFloor(member.FloorId);
            var (bottom, top) = MemberGeometry.AbsoluteLevels(member, floor);
            // Members with zero or negative height produce no box.
            if (top <= bottom)
            {
                continue;
            }
            var kind = project.FindKind(member.KindId);

            // A member crossed more than once yields several boxes with the same MemberId, which
            // is why MemberCount counts distinct ids.
            foreach (var span in SectionCut.Intervals(outline, pointA, pointB))
            {
                collected.Add((new SectionBox(
                    member.Id, member.Name, kind?.Name ?? "", floor?.Name ?? "",
                    member.IsVoid ? Color.DimGray : kind?.Color ?? Color.Gray,
                    member.IsVoid, span.FromMm, span.ToMm, bottom, top),
                    kind?.Priority ?? int.MaxValue, member.Order));
            }
        }

        var boxes = collected
            .OrderBy(b => b.box.IsVoid)               // 開口は最後に（壁の上に重ねる）
            .ThenByDescending(b => b.kindPriority)    // 優先度の低いものを先に描く
            .ThenByDescending(b => b.memberOrder)
            .Select(b => b.box)
            .ToList();

        var levels = new List<SectionLevel> { new("GL", project.GlLevelMm, true) };
        foreach (var floorItem in project.OrderedFloors)
        {
            levels.Add(new SectionLevel(floorItem.Name + " FL", floorItem.LevelMm, false));
        }

        return new SectionModel(
            $"{doc.DisplayName}　p.{page + 1}", lengthMm, project.GlLevelMm, boxes, levels);
    }
}
