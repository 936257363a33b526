/*
 * Builds the rebar summary tables for a concrete project: size totals per floor and across floors,
 * floor/kind/size totals, per-member and per-bar lists, ratio checks and joint counts. Most tables
 * start from Counted, expand each member into its bars, then group and sort by floor order, kind
 * priority and the numeric value RebarSizes.DMm gives for the size. Manual adjustments come from
 * Adjustments and are appended after the calculated rows, carrying mass only. BySize works on the
 * rows BySizeAndFloor returns, so it needs that output first.
 */
using ConcreteHelper.App.Model;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Project;

/// <summary>配筋の集計（配筋表・配筋集計・配筋長さ表）。計算書の配筋表・配筋長さ表に相当する。</summary>
public static class RebarSummary
{
    // --- サイズ別の集計 -------------------------------------------------

    /// <summary>配筋のある部材を、部材の並び順で返す。</summary>
    private static IEnumerable<(Member Member, IReadOnlyList<RebarBar> Bars)> Counted(
        ConcreteProject project, RebarCalculator rebar)
    {
        // Members are walked in their own Order. Members with no bars are skipped, so a member
        // that has only a manual adjustment shows up only through Adjustments.
        foreach (var member in project.Members.OrderBy(m => m.Order))
        {
            var bars = rebar.Of(member);
            if (bars.Count > 0) yield return (member, bars);
        }
    }

    private static string FloorName(ConcreteProject project, Member member) =>
        project.FindFloor(member.FloorId)?.Name ?? "";

    private static string KindName(ConcreteProject project, Member member) =>
        project.FindKind(member.KindId)?.Name ?? "";

    /// <summary>
    /// A member whose floor cannot be found gets int.MaxValue, so its rows sort after every known
    /// floor; KindOrder does the same for kinds.
    /// </summary>
    private static int FloorOrder(ConcreteProject project, Member member) =>
        project.FindFloor(member.FloorId)?.Order ?? int.MaxValue;

    private static int KindOrder(ConcreteProject project, Member member) =>
        project.FindKind(member.KindId)?.Priority ?? int.MaxValue;

    public static List<RebarSizeRow> BySizeAndFloor(ConcreteProject project, RebarCalculator rebar)
    {
        var rows = new List<RebarSizeRow>();

        // The steel name from the member's rebar assignment is part of the key, so one floor and
        // size with two steels yields two rows. Sizes sort by DMm's number, not by the size text.
        foreach (var group in Counted(project, rebar)
            .SelectMany(x => x.Bars.Select(b => (x.Member, Bar: b)))
            .GroupBy(x => (Floor: FloorName(project, x.Member), FloorOrder: FloorOrder(project, x.Member),
                x.Bar.Size, Steel: project.SteelOf(project.RebarOf(x.Member))?.Name ?? ""))
            .OrderBy(g => g.Key.FloorOrder).ThenBy(g => RebarSizes.DMm(g.Key.Size)))
        {
            // Bar count, total length, mass and joint places are summed over every bar line of
            // that floor, size and steel.
            rows.Add(new RebarSizeRow(group.Key.Floor, group.Key.Size, group.Key.Steel,
                group.Sum(x => x.Bar.Bars), group.Sum(x => x.Bar.TotalLengthM), group.Sum(x => x.Bar.MassKg),
                group.Sum(x => x.Bar.JointPlaces)));
        }

        // 手入力の増減は、階・サイズ（空なら「（増減）」）ごとに重さだけを足す。
        foreach (var group in Adjustments(project, rebar)
            .GroupBy(a => (a.Floor, a.FloorOrder, Size: a.Size.Length > 0 ? a.Size : "（増減）"))
            .OrderBy(g => g.Key.FloorOrder).ThenBy(g => g.Key.Size))
        {
            // Steel is empty and counts, length and joints are zero, so these rows add only mass;
            // BySize later groups them under the empty steel.
            rows.Add(new RebarSizeRow(group.Key.Floor, group.Key.Size, "",
                0, 0, group.Sum(a => a.MassKg), 0));
        }

        return rows;
    }

    /// <summary>サイズ・鋼材ごとの集計（階をまとめて、階の列を持たない）。</summary>
    public static List<RebarSizeRow> BySize(IReadOnlyList<RebarSizeRow> byFloor) =>
        byFloor.GroupBy(r => (r.Size, r.Steel))
            .OrderBy(g => RebarSizes.DMm(g.Key.Size)).ThenBy(g => g.Key.Steel)
            .Select(g => new RebarSizeRow("全階", g.Key.Size, g.Key.Steel,
                g.Sum(r => r.Bars), g.Sum(r => r.LengthM), g.Sum(r => r.MassKg), g.Sum(r => r.JointPlaces)))
            .ToList();

    /// <summary>手入力の増減（部材ごとの増減と、部材に付かない増減）を、表の並び順（階→種類）付きで返す。</summary>
    private static IEnumerable<(string Floor, int FloorOrder, string Kind, int KindOrder, string Name, string Size, double MassKg, string Memo)> Adjustments(
        ConcreteProject project, RebarCalculator rebar)
    {
        // Void members are left out. A member's adjustment of zero is dropped, and its size is
        // empty, so callers put it in the "（増減）" row.
        foreach (var member in project.Members.Where(m => !m.IsVoid))
        {
            var mass = rebar.AdjustmentKgOf(member);
            if (mass != 0) yield return (FloorName(project, member), FloorOrder(project, member),
                KindName(project, member), KindOrder(project, member), member.Name, "", mass, member.RebarAdjustmentMemo);
        }

        // Project-level adjustments not tied to a found floor or kind are labelled "（増減）" and get
        // int.MaxValue, so they sort last.
        foreach (var adjustment in project.OrderedRebarAdjustments)
        {
            if (adjustment.MassKg == 0) continue;
            var floor = project.FindFloor(adjustment.FloorId);
            var kind = project.FindKind(adjustment.KindId);
            yield return (floor?.Name ?? "（増減）", floor?.Order ?? int.MaxValue,
                kind?.Name ?? "（増減）", kind?.Priority ?? int.MaxValue,
                adjustment.Name, adjustment.Size, adjustment.MassKg, adjustment.Memo);
        }
    }

    // --- 階・種類・サイズ別の集計 -------------------------------------------

    public static List<RebarPartRow> ByFloorKindAndSize(ConcreteProject project, RebarCalculator rebar)
    {
        var rows = new List<RebarPartRow>();

        // Same expansion as BySizeAndFloor, but keyed by floor, kind and size, without steel.
        foreach (var group in Counted(project, rebar)
            .SelectMany(x => x.Bars.Select(b => (x.Member, Bar: b)))
            .GroupBy(x => (Floor: FloorName(project, x.Member), FloorOrder: FloorOrder(project, x.Member),
                Kind: KindName(project, x.Member), KindOrder: KindOrder(project, x.Member), x.Bar.Size))
            .OrderBy(g => g.Key.FloorOrder).ThenBy(g => g.Key.KindOrder).ThenBy(g => RebarSizes.DMm(g.Key.Size)))
        {
            // 数の欄は、そのサイズの配筋を持つ部材の数。
            rows.Add(new RebarPartRow(group.Key.Floor, group.Key.Kind, group.Key.Size,
                group.Select(x => x.Member.Id).Distinct().Count(), group.Sum(x => x.Bar.MassKg)));
        }

        // 手入力の増減も出す。サイズが空なら「（増減）」の行にまとめる。
        foreach (var group in Adjustments(project, rebar)
            .GroupBy(a => (a.Floor, a.FloorOrder, a.Kind, a.KindOrder, Size: a.Size.Length > 0 ? a.Size : "（増減）"))
            .OrderBy(g => g.Key.FloorOrder).ThenBy(g => g.Key.KindOrder))
        {
            // Here the count is the number of adjustment entries in the group, not distinct
            // members.
            rows.Add(new RebarPartRow(group.Key.Floor, group.Key.Kind, group.Key.Size,
                group.Count(), group.Sum(a => a.MassKg)));
        }

        return rows;
    }

    // --- 配筋集計（部材リスト）-------------------------------------------------

    /// <summary>部材ごとの配筋の一覧（手入力の増減を含む）。長さの内訳は<see cref="Lengths"/>。</summary>
    public static List<RebarMemberRow> Members(ConcreteProject project, RebarCalculator rebar)
    {
        var rows = new List<RebarMemberRow>();

        // Unlike Counted's plain member order, rows here go floor, then kind priority, then member
        // order.
        foreach (var item in Counted(project, rebar)
            .OrderBy(x => FloorOrder(project, x.Member)).ThenBy(x => KindOrder(project, x.Member)).ThenBy(x => x.Member.Order))
        {
            var member = item.Member;

            // 柱で内法が取れない時は、その旨を備考に出す
            var clearSpanNote = rebar.PartOf(member) == RebarPart.Column && !rebar.ClearSpanMm(member).Resolved
                ? "内法が取れないので芯々で計算" : "";

            foreach (var bar in item.Bars)
            {
                // One row per bar line; the formula text joins the count and length with "*". The
                // adjustment rows added after this loop have zero count and length, an empty
                // formula and a fixed description.
                rows.Add(new RebarMemberRow(FloorName(project, member), KindName(project, member), member.Name,
                    project.RebarOf(member)?.Name ?? "",
                    Detail(bar),
                    bar.Size, bar.Bars, bar.LengthM, EstimateFormula.Number(bar.Bars, 1) + "*" + EstimateFormula.Number(bar.LengthM),
                    bar.MassKg,
                    clearSpanNote));
            }
        }

        // 手入力の増減
        foreach (var a in Adjustments(project, rebar))
            rows.Add(new RebarMemberRow(a.Floor, a.Kind, a.Name, "", "増減（手入力）", a.Size, 0, 0, "", a.MassKg, a.Memo));

        return rows;
    }

    // --- 配筋長さ表 -----------------------------------

    /// <summary>配筋を1本ごとに並べる（長さ・本数の内訳を残す）。</summary>
    public static List<RebarLengthRow> Lengths(ConcreteProject project, RebarCalculator rebar)
    {
        var rows = new List<RebarLengthRow>();

        foreach (var item in Counted(project, rebar)
            .OrderBy(x => FloorOrder(project, x.Member)).ThenBy(x => KindOrder(project, x.Member)).ThenBy(x => x.Member.Order))
        {
            var member = item.Member;
            // Same column note as Members: columns whose clear span is unresolved are calculated
            // centre to centre.
            var clearSpanNote = rebar.PartOf(member) == RebarPart.Column && !rebar.ClearSpanMm(member).Resolved
                ? "内法が取れないので芯々で計算" : "";

            foreach (var bar in item.Bars)
            {
                // Unit mass comes from RebarSizes for the bar size. No adjustment rows are added,
                // so this table's mass excludes manual adjustments.
                rows.Add(new RebarLengthRow(FloorName(project, member), KindName(project, member), member.Name,
                    project.RebarOf(member)?.Name ?? "",
                    Detail(bar),
                    bar.Size, bar.LengthNote, bar.LengthM, bar.CountNote, bar.Bars, bar.TotalLengthM,
                    RebarSizes.MassKgPerM(bar.Size), bar.MassKg, clearSpanNote));
            }
        }

        return rows;
    }

    /// <summary>配筋の説明。ラベルがあればそれを、なければ役割・面・範囲を並べる。</summary>
    private static string Detail(RebarBar bar)
    {
        // A non-empty label replaces the generated description entirely.
        if (bar.Label.Length > 0) return bar.Label;

        var face = RebarLine.FaceName(bar.Face);
        // A bar covering the whole zone gets no zone word.
        var zone = bar.Zone == RebarZone.All ? "" : RebarLine.ZoneName(bar.Zone);
        // Empty parts are dropped before joining, so a bar with zone All gives just role and face
        // separated by one space.
        return string.Join(" ", new[] { RebarLine.RoleName(bar.Role), face, zone }.Where(s => s.Length > 0));
    }

    // --- 配筋比の照合 -------------------------------------

    /// <summary>階・種類ごとに、配筋の重さ（手入力の増減を含む）と体積から配筋比を出し、種類の目安と照らす。
    /// 目安より少なければ配筋が足りていない、多ければ割り当てと数量とが噛み合っていないことの合図。</summary>
    public static List<RebarRatioRow> Ratios(ConcreteProject project, RebarCalculator rebar, QuantityCalculator quantity)
    {
        var rows = new List<RebarRatioRow>();

        // Groups cover every non-void member, including members with no bars, so volume without
        // rebar can still be reported.
        foreach (var group in project.Members.Where(m => !m.IsVoid)
            .GroupBy(m => (
                Floor: FloorName(project, m), FloorOrder: FloorOrder(project, m),
                Kind: KindName(project, m), KindOrder: KindOrder(project, m), KindId: m.KindId))
            .OrderBy(g => g.Key.FloorOrder).ThenBy(g => g.Key.KindOrder))
        {
            // Project adjustments are matched on the first member's FloorId and the group's
            // KindId. An adjustment whose floor and kind match no such group is never counted
            // here.
            var rebarKg = group.Sum(rebar.MassKgOf)
                          + project.RebarAdjustments.Where(a => a.FloorId == group.First().FloorId && a.KindId == group.Key.KindId)
                              .Sum(a => a.MassKg);
            var volumeM3 = group.Sum(m => quantity.Of(m).TotalM3);
            // A group with neither mass nor volume produces no row.
            if (rebarKg <= 0 && volumeM3 <= 0) continue;

            var kind = project.FindKind(group.Key.KindId);
            // A missing kind gives bounds of 0, which later yields an empty note.
            var min = kind?.RebarRatioMinKgPerM3 ?? 0;
            var max = kind?.RebarRatioMaxKgPerM3 ?? 0;
            // The 1e-9 threshold avoids dividing by a near-zero volume. Example: 1200 kg over 10
            // m3 gives 120 kg/m3.
            var ratio = volumeM3 > 1e-9 ? rebarKg / volumeM3 : 0;

            string note;
            // Checks run in order: missing rebar first, then zero volume, then unset bounds. With
            // min 100 and max 150, 120 kg/m3 gives an empty note; with min 130 it gives "目安より少ない".
            if (rebarKg <= 0) note = "配筋が未割当";
            else if (volumeM3 <= 1e-9) note = "体積が 0";
            else if (min <= 0 || max <= 0) note = "";                  // 目安が決まっていない
            else if (ratio < min) note = "目安より少ない";
            else if (ratio > max) note = "目安より多い";
            else note = "";

            rows.Add(new RebarRatioRow(group.Key.Floor, group.Key.Kind, rebarKg, volumeM3, ratio, min, max, note));
        }

        return rows;
    }

    /// <summary>継手の箇所数（サイズ別）。</summary>
    public static List<(string Size, double Places)> Joints(ConcreteProject project, RebarCalculator rebar)
    {
        // Only bars with joint places count, summed over all floors and members and sorted by
        // diameter; manual adjustments carry no joints.
        return Counted(project, rebar)
            .SelectMany(x => x.Bars)
            .Where(b => b.JointPlaces > 0)
            .GroupBy(b => b.Size)
            .OrderBy(g => RebarSizes.DMm(g.Key))
            .Select(g => (g.Key, Places: g.Sum(b => b.JointPlaces)))
            .ToList();
    }

    /// <summary>配筋集計の合計（導入済みの配筋を持つ部材と、手入力の増減）。</summary>
    public static double TotalMassKg(ConcreteProject project, RebarCalculator rebar) => rebar.ProjectMassKg();
}
