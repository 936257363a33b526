/*
 * Drives the real settings dialogs the way the menus open them, and checks that the project and
 * its totals change on OK and stay as they were on Cancel. Run hooks the dialog's Shown event,
 * makes the edits there, then sets DialogResult, which ends ShowDialog. Find walks the whole
 * control tree, Cell picks a grid cell by column header, and Click presses a button by its text.
 * The tests therefore depend on the dialogs' visible captions.
 */
using System.Windows.Forms;
using ConcreteHelper.App.Dialogs;
using ConcreteHelper.App.Dialogs.AdjustmentDialogs;
using ConcreteHelper.App.Dialogs.RebarDialogs;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;
using ConcreteHelper.App.Reporting;

namespace ConcreteHelper.Tests;

public class SettingsTests
{
    /// <summary>
    /// Depth first: each child is yielded if it is a T, followed by its own descendants.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control parent) where T : Control
        => parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Array.Empty<T>()).Concat(Find<T>(c)));

    /// <summary>
    /// First throws when no column has that header.
    /// </summary>
    private static DataGridViewCell Cell(DataGridView grid, int row, string header)
        => grid.Rows[row].Cells[grid.Columns.Cast<DataGridViewColumn>().First(c => c.HeaderText == header).Index];

    private static void Click(Control parent, string text) => Find<Button>(parent).First(b => b.Text == text).PerformClick();

    /// <summary>
    /// Shows the dialog as the settings menu does, edits it once shown, then closes it with the
    /// result its OK or Cancel button gives.
    /// </summary>
    private static DialogResult Run(Form dialog, Action<Form> edit, DialogResult close)
    {
        // Setting DialogResult on the modal form closes it once the handler returns.
        dialog.Shown += (_, _) => { edit(dialog); dialog.DialogResult = close; };
        using (dialog) return dialog.ShowDialog();
    }

    private static ConcreteProject ProjectWithTenCubicMetres()
    {
        // 10 m² typed in times 1000 mm gives 10 m³ on Floors[1].
        var project = new ConcreteProject();
        // A typed-in area needs no drawing calibration: 10 m² × 1 m.
        project.AddMember(new Member
        {
            Shape = ShapeKind.DirectArea, DirectAreaM2 = 10, HeightMm = 1000,
            KindId = project.Kinds[0].Id, FloorId = project.Floors[1].Id,
        });
        return project;
    }

    [Fact]
    public void GradeLossRateTypedInFullWidthChangesThatGradesOrderVolume()
    {
        var project = ProjectWithTenCubicMetres();
        var calculator = new QuantityCalculator(project);
        // 10 m³ × 1.03 = 10.3, rounded up to 10.5.
        Assert.Equal(10.5, QuantitySummary.ByGrade(project, calculator)[0].OrderM3, 6);

        var result = Run(new GradeListDialog(project),
            d => Cell(Find<DataGridView>(d).First(), 0, "ロス率").Value = "１．１", DialogResult.OK);

        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(1.1, project.DefaultGrade.LossRate);
        // 10 m³ × 1.1 = 11.0, already a whole half, so nothing rounds up.
        Assert.Equal(11.0, QuantitySummary.ByGrade(project, calculator)[0].OrderM3, 6);
    }

    [Fact]
    public void AdjustmentTypedAsFormulaEntersTheTotalsWithItsValueAndKeepsTheFormula()
    {
        var project = ProjectWithTenCubicMetres();

        Run(new AdjustmentDialog(project), d =>
        {
            var page = Find<TabPage>(d).First();
            // The add button makes the first row of the first tab's grid.
            Click(page, "追加(&A)");
            var grid = Find<DataGridView>(page).First();
            Cell(grid, 0, "名称").Value = "階段";
            // A formula: the dialog is expected to store 3.6 as the value and keep the text.
            Cell(grid, 0, "体積 (m³)").Value = "1.2*3";
        }, DialogResult.OK);

        var adjustment = Assert.Single(project.ConcreteAdjustments);
        Assert.Equal(3.6, adjustment.VolumeM3, 9);
        Assert.Equal("1.2*3", adjustment.Formula);
        var row = QuantitySummary.ByGrade(project, new QuantityCalculator(project))[0];
        Assert.Equal(3.6, row.AdjustmentM3, 9);
        // (10 + 3.6) × 1.03 = 14.008, rounded up to 14.5.
        Assert.Equal(14.5, row.OrderM3, 6);
    }

    [Fact]
    public void MemberGivenAZoneInTheMemberDialogIsCountedInThatZone()
    {
        var project = ProjectWithTenCubicMetres();
        var zone = new PourZone { Name = "1工区" };
        project.PourZones.Add(zone);
        var member = project.Members[0];
        member.Name = "C1";
        // As 編集 > 選択中の部材を編集 does: the dialog edits a copy, which OK copies back.
        var copy = member.Clone();

        // The zone combo box is the one whose items hold the new zone.
        var result = Run(new MemberDialog(copy, project, new PageCalibration()),
            d => Find<ComboBox>(d).First(c => c.Items.Contains(zone)).SelectedItem = zone, DialogResult.OK);
        // Without this step the member itself would keep no zone.
        member.CopyPropertiesFrom(copy);

        Assert.Equal(DialogResult.OK, result);
        var row = Assert.Single(QuantitySummary.ByPourZone(project, new QuantityCalculator(project)));
        Assert.Equal(("1工区", 10.0), (row.Zone, Math.Round(row.NetM3, 6)));
    }

    [Fact]
    public void MemberDialogOkFollowsTheNameAndTheRebarFormulaAsTheyAreTyped()
    {
        var project = ProjectWithTenCubicMetres();
        var member = project.Members[0];
        var okStates = new List<bool>();

        // Here the dialog edits the member itself, so its fields are read straight back
        // afterwards.
        Run(new MemberDialog(member, project, new PageCalibration()), d =>
        {
            var ok = Find<Button>(d).First(b => b.Text == "OK");
            // Finds the text box in the next column of the same TableLayoutPanel row as its
            // caption.
            TextBox Box(string label)
            {
                var caption = Find<Label>(d).First(l => l.Text == label);
                var table = (TableLayoutPanel)caption.Parent!;
                return (TextBox)table.GetControlFromPosition(1, table.GetRow(caption))!;
            }
            // OK starts disabled, since the member has no name yet.
            okStates.Add(ok.Enabled);
            Box("名称:").Text = "C1";
            okStates.Add(ok.Enabled);
            // A trailing operator leaves the formula unreadable.
            Box("鉄筋の増減 (kg):").Text = "1+";
            okStates.Add(ok.Enabled);
            Box("鉄筋の増減 (kg):").Text = "1+2";
            okStates.Add(ok.Enabled);
        }, DialogResult.OK);

        // No name, then a name, then a broken formula, then the formula mended.
        Assert.Equal(new[] { false, true, false, true }, okStates);
        // The mended formula 1+2 is stored as 3 kg.
        Assert.Equal(("C1", 3.0), (member.Name, member.RebarAdjustmentKg));
    }

    [Fact]
    public void FormworkAdjustmentOnAFloorDeletedInTheFloorDialogStaysInTheFormworkTotal()
    {
        var project = ProjectWithTenCubicMetres();
        var floor = project.OrderedFloors.Last();
        // A 10 m² adjustment on the last floor, the one the test deletes.
        project.FormworkAdjustments.Add(new FormworkAdjustment
        {
            Name = "増し", AreaM2 = 10, FormworkTypeId = project.OrderedFormworkTypes.First().Id, FloorId = floor.Id,
        });
        double Total() => QuantitySummary.Total(QuantitySummary.ByFormworkType(project, new QuantityCalculator(project))).TotalM2;
        Assert.Equal(10, Total(), 6);

        Run(new FloorListDialog(project), d =>
        {
            var grid = Find<DataGridView>(d).First();
            // Selects the last grid row before pressing delete.
            grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[0];
            Click(d, "削除(&D)");
        }, DialogResult.OK);

        Assert.Null(project.FindFloor(floor.Id));
        Assert.Equal(10, Total(), 6);
    }

    [Fact]
    public void SurchargeRateChangesTheRebarOrderMassButNotTheMass()
    {
        var project = ProjectWithTenCubicMetres();
        // 1000 kg with the default surcharge is expected to order 1040 kg.
        project.Members[0].RebarAdjustmentKg = 1000;
        // The 合計 row of 鉄筋集計（径別）: its label, mass and order mass.
        (string, string, string) Total()
        {
            var row = QuantityExport.Rows(ReportKind.RebarSummary, project, new QuantityCalculator(project)).Last();
            // Columns 0, 5 and 7 of the total row: label, mass and order mass.
            return (row[0], row[5], row[7]);
        }
        Assert.Equal(("合計", "1000.0", "1040.0"), Total());

        Run(new RebarSettingsDialog(project), d =>
        {
            var label = Find<Label>(d).First(l => l.Text == "発注の割増率:");
            // The text box follows its caption in the parent's control order.
            label.Parent!.Controls[label.Parent.Controls.IndexOf(label) + 1].Text = "1.1";
        }, DialogResult.OK);

        // 1000 kg × 1.1 = 1100 kg ordered, while the mass itself stays 1000 kg.
        Assert.Equal(("合計", "1000.0", "1100.0"), Total());
    }

    [Fact]
    public void CancelLeavesTemplateLinesAlteredInTheLineDialogUnchanged()
    {
        var project = new ConcreteProject();
        var column = project.RebarTemplates[0];
        int before = column.Lines[0].Count;
        // The line dialog opens modally from the template dialog, so a timer finds it once open.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<RebarLineListDialog>().FirstOrDefault() is not { } lines) return;
            timer.Stop();
            Cell(Find<DataGridView>(lines).First(), 0, "本数").Value = "99";
            // OK on the inner dialog; the outer Cancel must still discard its change.
            lines.DialogResult = DialogResult.OK;
        };

        var result = Run(new RebarTemplateListDialog(project), d =>
        {
            timer.Start();
            Click(d, "配筋の行(&L)...");
            Cell(Find<DataGridView>(d).First(), 0, "名称").Value = "変えた名前";
        }, DialogResult.Cancel);

        Assert.Equal(DialogResult.Cancel, result);
        // Cancel keeps the same template object, its line count and its name.
        Assert.Same(column, project.RebarTemplates[0]);
        Assert.Equal(before, column.Lines[0].Count);
        Assert.NotEqual("変えた名前", column.Name);
    }
}
