/*
 * Each 設定 menu item creates its dialog over the project (or only its info) and hands it to
 * ShowSettings. ShowSettings shows the dialog modally, disposes it, and only on OK calls
 * ProjectEdited to refresh quantities and views. EditProjectInfo also refreshes the title, and
 * only after OK.
 */
using ConcreteHelper.App.Dialogs;
using ConcreteHelper.App.Dialogs.AdjustmentDialogs;
using ConcreteHelper.App.Dialogs.FormworkDialogs;
using ConcreteHelper.App.Dialogs.PourZoneDialogs;
using ConcreteHelper.App.Dialogs.RebarDialogs;

namespace ConcreteHelper.App;

// The 設定 menu. Every dialog writes the project only when closed with OK (after all its fields
// read), so Cancel leaves the project as it was.
public sealed partial class MainForm
{
    private void EditProjectInfo()
    {
        if (ShowSettings(new ProjectInfoDialog(_project.Info))) UpdateTitle();
    }

    private void EditFloors() => ShowSettings(new FloorListDialog(_project));
    private void EditTemplates() => ShowSettings(new MemberTemplateListDialog(_project));
    private void EditOpeningTemplates() => ShowSettings(new OpeningTemplateListDialog(_project));
    private void EditGrades() => ShowSettings(new GradeListDialog(_project));
    private void EditPourZones() => ShowSettings(new PourZoneListDialog(_project));
    private void EditFormworkTypes() => ShowSettings(new FormworkTypeListDialog(_project));
    private void EditRebarTemplates() => ShowSettings(new RebarTemplateListDialog(_project));
    private void EditRebarSpotKinds() => ShowSettings(new RebarSpotKindListDialog(_project));
    private void EditRebarSettings() => ShowSettings(new RebarSettingsDialog(_project));
    private void EditAdjustments() => ShowSettings(new AdjustmentDialog(_project));
    private void EditProjectSettings() => ShowSettings(new ProjectSettingsDialog(_project));

    /// <summary>ダイアログを開き、OK なら物件を変更済みにして数量と表示を更新する。</summary>
    private bool ShowSettings(Form dialog)
    {
        // The dialog is disposed before ProjectEdited runs, on every path, and the return value
        // can only come from the result read inside.
        using (dialog)
        {
            // Any result other than OK, including closing the window, returns false without
            // marking the project edited.
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        }
        ProjectEdited();
        return true;
    }
}
