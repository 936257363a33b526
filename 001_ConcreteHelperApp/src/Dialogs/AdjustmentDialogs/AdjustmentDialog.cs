using ConcreteHelper.App.Model;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Dialogs.AdjustmentDialogs;

/// <summary>
/// 数量の増減（コンクリート m³・型枠 m²・鉄筋 kg）。数量は式でも入れられ、式はその値の横に残る。
/// 3 つの表が全部読めたときだけ書く。
/// </summary>
public sealed class AdjustmentDialog : DpiAwareForm
{
    private readonly ConcreteProject _project;
    private readonly ListGrid<ConcreteAdjustment> _concrete;
    private readonly ListGrid<FormworkAdjustment> _formwork;
    private readonly ListGrid<RebarAdjustment> _rebar;

    public AdjustmentDialog(ConcreteProject project)
    {
        _project = project;
        Text = "数量の増減";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        Font = new Font("Yu Gothic UI", 9.5f);
        Size = new Size(1000, 480);
        AppIcon.Apply(this);

        // Guid.Empty is the "（なし）" entry, listed first, so a floor or kind id not in the list
        // shows as none.
        var floors = project.OrderedFloors.Select(f => (f.Name, f.Id)).Prepend(("（なし）", Guid.Empty)).ToList();
        var kinds = project.OrderedKinds.Select(k => (k.Name, k.Id)).Prepend(("（なし）", Guid.Empty)).ToList();

        _concrete = new ListGrid<ConcreteAdjustment>(project.OrderedConcreteAdjustments, () => new ConcreteAdjustment());
        _concrete.AddText("名称", a => a.Name, (a, v) => a.Name = v);
        _concrete.AddAmount("体積 (m³)", a => a.VolumeM3, a => a.Formula, (a, v, f) => { a.VolumeM3 = v; a.Formula = f; });
        // Guid.Empty is the "（既定）" grade; an unknown grade id shows as this first entry.
        _concrete.AddChoice("コンクリート種別", project.OrderedGrades.Select(g => (g.DisplayName, g.Id)).Prepend(("（既定）", Guid.Empty)),
            a => a.ConcreteGradeId, (a, v) => a.ConcreteGradeId = v);
        AddPlace(_concrete, floors, kinds, a => a.FloorId, (a, v) => a.FloorId = v, a => a.KindId, (a, v) => a.KindId = v);
        _concrete.AddText("メモ", a => a.Memo, (a, v) => a.Memo = v, required: false, width: 200);

        _formwork = new ListGrid<FormworkAdjustment>(project.OrderedAdjustments, () => new FormworkAdjustment());
        _formwork.AddText("名称", a => a.Name, (a, v) => a.Name = v);
        _formwork.AddAmount("面積 (m²)", a => a.AreaM2, a => a.Formula, (a, v, f) => { a.AreaM2 = v; a.Formula = f; });
        // This list has no empty entry, so an unknown type id shows the first type and OK stores
        // that type.
        _formwork.AddChoice("型枠種別", project.OrderedFormworkTypes.Select(t => (t.Name, t.Id)),
            a => a.FormworkTypeId, (a, v) => a.FormworkTypeId = v);
        AddPlace(_formwork, floors, kinds, a => a.FloorId, (a, v) => a.FloorId = v, a => a.KindId, (a, v) => a.KindId = v);
        _formwork.AddText("メモ", a => a.Memo, (a, v) => a.Memo = v, required: false, width: 200);

        _rebar = new ListGrid<RebarAdjustment>(project.OrderedRebarAdjustments, () => new RebarAdjustment());
        _rebar.AddText("名称", a => a.Name, (a, v) => a.Name = v);
        _rebar.AddAmount("質量 (kg)", a => a.MassKg, a => a.Formula, (a, v, f) => { a.MassKg = v; a.Formula = f; });
        // The size is kept by its name, and the text is both label and value.
        _rebar.AddChoice("径", RebarSizes.Names.Select(n => (n, n)).Prepend(("（なし）", "")), a => a.Size, (a, v) => a.Size = v, 70);
        AddPlace(_rebar, floors, kinds, a => a.FloorId, (a, v) => a.FloorId = v, a => a.KindId, (a, v) => a.KindId = v);
        _rebar.AddText("メモ", a => a.Memo, (a, v) => a.Memo = v, required: false, width: 200);

        // Tabs follow the order in which OnFormClosing verifies the grids, so the first bad cell
        // is the one shown.
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 4) };
        foreach (var (title, grid) in new (string, Control)[]
            { ("コンクリート (m³)", _concrete), ("型枠 (m²)", _formwork), ("鉄筋 (kg)", _rebar) })
        {
            var page = new TabPage(title) { Padding = new Padding(6) };
            grid.Dock = DockStyle.Fill;
            page.Controls.Add(grid);
            tabs.TabPages.Add(page);
        }
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 96 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 96 };
        Controls.Add(tabs);
        Controls.Add(DialogButtons.Row(Array.Empty<Control>(), new Control[] { cancel, ok }));
        // No AcceptButton, so Enter stays in the grid for editing cells and does not close the
        // dialog.
        CancelButton = cancel;
    }

    private static void AddPlace<T>(ListGrid<T> grid, List<(string, Guid)> floors, List<(string, Guid)> kinds,
        Func<T, Guid> floor, Action<T, Guid> setFloor, Func<T, Guid> kind, Action<T, Guid> setKind) where T : class
    {
        grid.AddChoice("階", floors, floor, setFloor, 80);
        grid.AddChoice("部位種別", kinds, kind, setKind, 90);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancel, Esc and the title-bar close store nothing.
        if (DialogResult == DialogResult.OK)
        {
            // All three tables are read before any is stored, so a bad cell on one tab stores nothing.
            if (!_concrete.Verify() || !_formwork.Verify() || !_rebar.Verify())
            {
                e.Cancel = true;
                return;
            }
            // Each list is replaced in grid order and Order is renumbered from 0.
            _concrete.ApplyTo(_project.ConcreteAdjustments, (a, i) => a.Order = i);
            _formwork.ApplyTo(_project.FormworkAdjustments, (a, i) => a.Order = i);
            _rebar.ApplyTo(_project.RebarAdjustments, (a, i) => a.Order = i);
        }
        base.OnFormClosing(e);
    }
}
