namespace ConcreteHelper.App;

// Scaffold: owned by the measurement drawing / section / pour zone view work.
public sealed partial class MainForm
{
    private void ShowMeasureDrawing() { }
    private void StartSectionPick() { }
    private void ShowPourZoneView() { }
}
