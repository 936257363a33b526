namespace ConcreteHelper.App;

// Scaffold: owned by the settings dialogs work.
public sealed partial class MainForm
{
    private void EditProjectInfo() { }
    private void EditFloors() { }
    private void EditTemplates() { }
    private void EditOpeningTemplates() { }
    private void EditGrades() { }
    private void EditPourZones() { }
    private void EditFormworkTypes() { }
    private void EditRebarTemplates() { }
    private void EditRebarSpotKinds() { }
    private void EditRebarSettings() { }
    private void EditAdjustments() { }
    private void EditProjectSettings() { }
}
