/*
 * Holds the dialogs for project-wide lists: project info as a field form, and floors, member
 * templates, door and window openings and concrete grades as grid editors. Each grid dialog gives
 * the base the project's list, the rows in Order, a factory for new rows and a setter that writes
 * a row's index into Order. Every grid column pairs a getter and a setter, with an optional check
 * and message.
 */
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Dialogs;

/// <summary>物件情報（帳票の表紙に出る）。</summary>
public sealed class ProjectInfoDialog : FieldsDialog
{
    public ProjectInfoDialog(ProjectInfo info) : base("物件情報")
    {
        // Each setter writes into the ProjectInfo that was passed in.
        AddText("物件名:", info.Name, v => info.Name = v);
        AddText("現場:", info.Site, v => info.Site = v);
        AddText("作成者:", info.Author, v => info.Author = v);
        AddText("メモ:", info.Memo, v => info.Memo = v, multiline: true);
    }
}

/// <summary>階高の設定。</summary>
public sealed class FloorListDialog : ListEditorDialog<Floor>
{
    public FloorListDialog(ConcreteProject project)
        : base("階高の設定", project.Floors, project.OrderedFloors, () => new Floor(), (f, i) => f.Order = i)
    {
        // Floors and grades set Grid.MinimumCount to 1; the other lists here leave it unset.
        Grid.MinimumCount = 1;
        Grid.AddText("階", f => f.Name, (f, v) => f.Name = v);
        // No check is given for FL, so any number, negative included, passes.
        Grid.AddNumber("FL (mm)", f => f.LevelMm, (f, v) => f.LevelMm = v, width: 100);
        Grid.AddNumber("既定の高さ (mm)", f => f.DefaultHeightMm, (f, v) => f.DefaultHeightMm = v, v => v > 0,
            "0 より大きい数値を入力してください。", 120);
    }
}

/// <summary>部材リスト（部材テンプレート）の設定。</summary>
public sealed class MemberTemplateListDialog : ListEditorDialog<MemberTemplate>
{
    /// <summary>
    /// Unlike the others, this dialog sorts Templates by Order here instead of using an Ordered
    /// property; new templates take the first kind or Guid.Empty.
    /// </summary>
    public MemberTemplateListDialog(ConcreteProject project)
        : base("部材リストの設定", project.Templates, project.Templates.OrderBy(t => t.Order),
            () => new MemberTemplate { KindId = project.OrderedKinds.FirstOrDefault()?.Id ?? Guid.Empty },
            (t, i) => t.Order = i)
    {
        Grid.AddText("名称", t => t.Name, (t, v) => t.Name = v);
        Grid.AddChoice("部位種別", project.OrderedKinds.Select(k => (k.Name, k.Id)), t => t.KindId, (t, v) => t.KindId = v, 90);
        // Width may be 0, which per its message keeps the member's own width; height must be
        // positive.
        Grid.AddNumber("幅 (mm)", t => t.WidthMm, (t, v) => t.WidthMm = v, v => v >= 0, "0 以上の数値を入力してください（0 は部材の幅のまま）。", 70);
        Grid.AddNumber("高さ (mm)", t => t.HeightMm, (t, v) => t.HeightMm = v, v => v > 0, "0 より大きい数値を入力してください。", 70);
        Grid.AddChoice("基準", [("下端", LevelBasis.Bottom), ("上端", LevelBasis.Top)], t => t.Basis, (t, v) => t.Basis = v, 60);
        Grid.AddNumber("レベル (mm)", t => t.LevelMm, (t, v) => t.LevelMm = v, width: 80);
        // The first choice, （変えない）, stores Guid.Empty for a template that leaves the member's
        // grade unchanged; the formwork choice below works the same way.
        Grid.AddChoice("コンクリート種別", project.OrderedGrades.Select(g => (g.DisplayName, g.Id)).Prepend(("（変えない）", Guid.Empty)),
            t => t.ConcreteGradeId, (t, v) => t.ConcreteGradeId = v);
        Grid.AddChoice("型枠種別", project.OrderedFormworkTypes.Select(f => (f.Name, f.Id)).Prepend(("（変えない）", Guid.Empty)),
            t => t.FormworkTypeId, (t, v) => t.FormworkTypeId = v);
    }
}

/// <summary>建具開口の設定。</summary>
public sealed class OpeningTemplateListDialog : ListEditorDialog<OpeningTemplate>
{
    /// <summary>
    /// New openings start at 800 by 2000 mm.
    /// </summary>
    public OpeningTemplateListDialog(ConcreteProject project)
        : base("建具開口の設定", project.OpeningTemplates, project.OpeningTemplates.OrderBy(t => t.Order),
            () => new OpeningTemplate { WidthMm = 800, HeightMm = 2000 }, (t, i) => t.Order = i)
    {
        const string positive = "0 より大きい数値を入力してください。";
        Grid.AddText("名称", t => t.Name, (t, v) => t.Name = v);
        Grid.AddNumber("幅 (mm)", t => t.WidthMm, (t, v) => t.WidthMm = v, v => v > 0, positive);
        Grid.AddNumber("高さ (mm)", t => t.HeightMm, (t, v) => t.HeightMm = v, v => v > 0, positive);
        // The sill height may be 0, unlike width and height.
        Grid.AddNumber("腰高 (mm)", t => t.SillMm, (t, v) => t.SillMm = v, v => v >= 0, "0 以上の数値を入力してください。");
    }
}

/// <summary>コンクリート種別の設定。</summary>
public sealed class GradeListDialog : ListEditorDialog<ConcreteGrade>
{
    public GradeListDialog(ConcreteProject project)
        : base("コンクリート種別の設定", project.Grades, project.OrderedGrades, () => new ConcreteGrade(), (g, i) => g.Order = i)
    {
        const string positive = "0 より大きい数値を入力してください。";
        Grid.MinimumCount = 1;
        Grid.AddNumber("Fc (N/mm²)", g => g.StrengthN, (g, v) => g.StrengthN = v, v => v > 0, positive);
        Grid.AddNumber("スランプ (cm)", g => g.SlumpCm, (g, v) => g.SlumpCm = v, v => v > 0, positive);
        Grid.AddNumber("骨材 (mm)", g => g.AggregateMm, (g, v) => g.AggregateMm = v, v => v > 0, positive);
        Grid.AddNumber("単価 (円/m³)", g => g.UnitPrice, (g, v) => g.UnitPrice = v, v => v >= 0, "0 以上の数値を入力してください。", 100);
        // LossRate is optional. Per the message, a blank cell falls back to the project's loss
        // rate, and a value given must be positive, such as 1.03.
        Grid.AddOptionalNumber("ロス率", g => g.LossRate, (g, v) => g.LossRate = v, v => v > 0,
            "0 より大きい数値（例 1.03）を入力するか、物件のロス率を使うなら空欄にしてください。");
        Grid.AddText("メモ", g => g.Memo, (g, v) => g.Memo = v, required: false, width: 200);
    }
}
