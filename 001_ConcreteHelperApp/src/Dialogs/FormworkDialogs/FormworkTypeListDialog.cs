using ConcreteHelper.App.Model;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Dialogs.FormworkDialogs;

/// <summary>型枠種別の設定。</summary>
public sealed class FormworkTypeListDialog : ListEditorDialog<FormworkType>
{
    public FormworkTypeListDialog(ConcreteProject project)
        : base("型枠種別の設定", project.FormworkTypes, project.OrderedFormworkTypes, () => new FormworkType(),
            (t, i) => t.Order = i)
    {
        const string zeroOrMore = "0 以上の数値を入力してください。";
        // OK is refused below one row, so the type list is never stored empty.
        Grid.MinimumCount = 1;
        Grid.AddText("名称", t => t.Name, (t, v) => t.Name = v);
        // The multiplier must be above 0; 1.0 adds nothing.
        Grid.AddNumber("割増率", t => t.Multiplier, (t, v) => t.Multiplier = v, v => v > 0, "0 より大きい数値（標準 1.0）を入力してください。");
        // The last argument is the column width.
        Grid.AddNumber("単価 (円/m²)", t => t.UnitPrice, (t, v) => t.UnitPrice = v, v => v >= 0, zeroOrMore, 100);
        Grid.AddNumber("ふかし (mm)", t => t.FurringMm, (t, v) => t.FurringMm = v, v => v >= 0, zeroOrMore);
        Grid.AddCheck("数量に含める", t => t.Counted, (t, v) => t.Counted = v, 90);
        Grid.AddText("メモ", t => t.Memo, (t, v) => t.Memo = v, required: false, width: 220);
    }
}
