using ConcreteHelper.App.Pdf;

namespace ConcreteHelper.App;

// Scaffold: owned by the canvas work (drawings, calibration, members).
public sealed partial class MainForm
{
    private void BuildCanvas() { }
    private void BuildSidePanel() { }
    private void RefreshSidePanel() { }
    private void BuildToolBarExtras() { }
    private void SetMode(DrawMode mode) { _mode = mode; UpdateModeButtons(); }
    private void ModeMenuItem(ToolStripMenuItem parent, DrawMode mode, string text) { }
    private void UpdateModeButtons() { }
    private void UpdateViewRotation() { }
    private void UpdateOverlays() { }
    private void UpdateCalibrationStatus() { }
    private void GoToPage(int pageIndex) { }
    private void MovePage(int delta) { }
    private void AddPdf() { }
    /// <summary>Adds PDF files to the project as drawings and shows the first one added.</summary>
    private void AddPdfFiles(IEnumerable<string> paths) { }
    private void StartSkewPick() { }
    private void ClearSkew() { }
    private void StartReferencePick() { }
    private void ClearReference(CalibrationAxis axis) { }
    private void StartAlignmentPick() { }
    private void ClearAlignment() { }
    private void RemoveCurrentDrawing() { }
    private void EditSelected() { }
    private void DeleteSelected() { }
    private void AddWallOpening() { }
    private void AddDirectAreaMember() { }
    private void CopyMembersToPages(bool wholePageFirst) { }
}
