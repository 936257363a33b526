/*
 * Three list editors for the rebar tables: the templates, the bar lines inside one template, and
 * the spot bar kinds. The template dialog works on copies of the project's templates and opens the
 * line dialog on the copy in the selected row, so line edits land in that copy. Each dialog passes
 * the project's list, the rows to show and a factory for new rows. All except the line dialog also
 * pass a setter that writes a row's index into Order.
 */
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Dialogs.RebarDialogs;

/// <summary>配筋リストの設定。行の中身（主筋・帯筋…）は「配筋の行」で編集する。</summary>
public sealed class RebarTemplateListDialog : ListEditorDialog<RebarTemplate>
{
    /// <summary>
    /// A new template takes the first kind in order, or Guid.Empty when the project has no kinds.
    /// </summary>
    public RebarTemplateListDialog(ConcreteProject project)
        : base("配筋リストの設定", project.RebarTemplates, project.OrderedRebarTemplates.Select(Copy),
            () => new RebarTemplate { KindId = project.OrderedKinds.FirstOrDefault()?.Id ?? Guid.Empty },
            (t, i) => t.Order = i)
    {
        Grid.AddText("名称", t => t.Name, (t, v) => t.Name = v, width: 180);
        Grid.AddChoice("部位種別", project.OrderedKinds.Select(k => (k.Name, k.Id)), t => t.KindId, (t, v) => t.KindId = v, 90);
        // The first choice, （既定）, stores Guid.Empty in SteelId; the others store a steel's Id.
        Grid.AddChoice("鋼種", project.OrderedRebarSteels.Select(s => (s.Name, s.Id)).Prepend(("（既定）", Guid.Empty)),
            t => t.SteelId, (t, v) => t.SteelId = v, 90);
        Grid.AddCheck("継手なし", t => t.NoJoint, (t, v) => t.NoJoint = v);
        // A read-only column that joins each line's Describe text with ／.
        Grid.AddLabel("配筋", t => string.Join(" ／ ", t.Lines.Select(l => l.Describe())), 320);
        Grid.AddAction("配筋の行(&L)...", t =>
        {
            // The line dialog edits t.Lines in place; t here is a copy made by Copy, so those
            // edits stay in the copy.
            using var dialog = new RebarLineListDialog(t);
            dialog.ShowDialog(this);
        });
    }

    /// <summary>
    /// The dialog edits copies that keep their Id, so members still find their template after OK,
    /// and lines edited before Cancel never reach the project's templates.
    /// </summary>
    private static RebarTemplate Copy(RebarTemplate t) => new()
    {
        Id = t.Id, Name = t.Name, KindId = t.KindId, SteelId = t.SteelId, NoJoint = t.NoJoint, Order = t.Order,
        Lines = [.. t.Lines.Select(l => l.Clone())],
    };
}

/// <summary>配筋リスト 1 件の行（役割・径・位置・区間・本数・間隔・段数・フック）。</summary>
public sealed class RebarLineListDialog : ListEditorDialog<RebarLine>
{
    /// <summary>
    /// Lines have no Order, so template.Lines serves as both the edited list and the display order,
    /// and no order setter is passed.
    /// </summary>
    public RebarLineListDialog(RebarTemplate template)
        : base($"配筋の行 － {template.Name}", template.Lines, template.Lines, () => new RebarLine(), null)
    {
        // Opening, wall-extra and spot bars are computed from their own settings, so rows offer
        // only the roles a template specifies.
        var roles = Enum.GetValues(typeof(RebarRole)).Cast<RebarRole>()
            .Where(r => !RebarLine.IsAutomatic(r) && r is not (RebarRole.Spot or RebarRole.OpeningDeduction));
        Grid.AddChoice("役割", roles.Select(r => (RebarLine.RoleName(r), r)), l => l.Role, (l, v) => l.Role = v);
        Grid.AddChoice("径", RebarSizes.Names.Select(n => (n, n)), l => l.Size, (l, v) => l.Size = v, 60);
        // Only None, Top and Bottom are offered, and None is shown as －.
        Grid.AddChoice("位置", new[] { RebarFace.None, RebarFace.Top, RebarFace.Bottom }
            .Select(f => (f == RebarFace.None ? "－" : RebarLine.FaceName(f), f)), l => l.Face, (l, v) => l.Face = v, 60);
        Grid.AddChoice("区間", new[] { RebarZone.All, RebarZone.End, RebarZone.Center }
            .Select(z => (RebarLine.ZoneName(z), z)), l => l.Zone, (l, v) => l.Zone = v, 60);
        // Count accepts 0, which per its message means the count comes from dividing by the pitch.
        Grid.AddInteger("本数", l => l.Count, (l, v) => l.Count = v, v => v >= 0, "0 以上の整数を入力してください（0 は間隔で割る）。", 60);
        Grid.AddNumber("間隔 (mm)", l => l.PitchMm, (l, v) => l.PitchMm = v, v => v >= 0, "0 以上の数値を入力してください。", 80);
        Grid.AddInteger("段数", l => l.Layers, (l, v) => l.Layers = v, v => v >= 1, "1 以上の整数を入力してください。", 50);
        Grid.AddCheck("フック", l => l.Hook, (l, v) => l.Hook = v, 50);
        Grid.AddText("メモ", l => l.Memo, (l, v) => l.Memo = v, required: false, width: 160);
    }
}

/// <summary>補強筋の種類（床・基礎に置く印の種類）。</summary>
public sealed class RebarSpotKindListDialog : ListEditorDialog<RebarSpotKind>
{
    /// <summary>
    /// Unlike a line's count, bars per spot and bar length must be strictly positive.
    /// </summary>
    public RebarSpotKindListDialog(ConcreteProject project)
        : base("補強筋の種類", project.RebarSpotKinds, project.OrderedRebarSpotKinds, () => new RebarSpotKind(),
            (k, i) => k.Order = i)
    {
        Grid.AddText("名称", k => k.Name, (k, v) => k.Name = v, width: 180);
        Grid.AddChoice("径", RebarSizes.Names.Select(n => (n, n)), k => k.Size, (k, v) => k.Size = v, 60);
        Grid.AddInteger("1 か所の本数", k => k.BarsPerSpot, (k, v) => k.BarsPerSpot = v, v => v > 0, "1 以上の整数を入力してください。", 90);
        Grid.AddNumber("1 本の長さ (mm)", k => k.LengthMm, (k, v) => k.LengthMm = v, v => v > 0, "0 より大きい数値を入力してください。", 110);
        Grid.AddColor("色", k => k.Color, (k, v) => k.Color = v);
    }
}
