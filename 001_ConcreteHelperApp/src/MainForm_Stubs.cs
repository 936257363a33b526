using ConcreteHelper.App.Dialogs;
using ConcreteHelper.App.Forms;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App;

public sealed partial class MainForm
{
    private readonly ILicenseService _license = new KeyLicenseService();
    private readonly AppSettings _settings = new();
    private readonly MenuStrip _menu = new();
    private readonly PdfCanvas _canvas = new();
    private readonly ToolStrip _navBar = new();
    private readonly ToolStripButton _firstPage = new(), _prevPage = new(), _nextPage = new(), _lastPage = new();
    private readonly ToolStripLabel _pageLabel = new(), _zoomLabel = new();
    private readonly ToolStripButton _snapButton = new(), _formworkButton = new(), _faceButton = new(), _listButton = new();
    private ToolStripMenuItem _firstPageItem = null!, _prevPageItem = null!, _nextPageItem = null!, _lastPageItem = null!;
    private ToolStripMenuItem _rotateViewItem = null!, _showCalibrationItem = null!;
    private ToolStripMenuItem _snapMenuItem = null!, _formworkMenuItem = null!, _faceMenuItem = null!;
    private readonly Control _side = new Panel();
    private readonly TabControl _bottomTabs = new();
    private ConcreteProject _project = new();

    public MainForm(string? openPath)
    {
        BuildMenu();
        Controls.Add(_menu);
        RestorePlacement();
        UpdateToolbarState();
    }

    private PdfDocumentSource? Current => null;
    private PageCalibration? Calibration => null;
    private void UpdateViewRotation() { }
    private void UpdateOverlays() { }
    private void SetHint(string text) { }
    private void UpdateTitle() { }
    private void UpdateModeButtons() { }
    private void UpdateCalibrationStatus() { }
    private bool ConfirmDiscard() => true;
    private void OpenDropped(string[] paths) { }
    private static string[] DroppedFiles(DragEventArgs e) => [];
    private void ModeMenuItem(ToolStripMenuItem parent, DrawMode mode, string text) { }
    private void GoToPage(int pageIndex) { }
    private void MovePage(int delta) { }
    private void NewFile() { }
    private void OpenFile() { }
    private void Save() { }
    private void SaveAs() { }
    private void AddPdf() { }
    private void CopyReport(ReportKind kind) { }
    private void CopyFormula(FormulaTarget target, bool perMember) { }
    private void ShowReports() { }
    private void ShowMeasureDrawing() { }
    private void EditSelected() { }
    private void DeleteSelected() { }
    private void AddWallOpening() { }
    private void AddDirectAreaMember() { }
    private void CopyMembersToPages(bool wholePageFirst) { }
    private void StartSectionPick() { }
    private void ShowPourZoneView() { }
    private void StartSkewPick() { }
    private void ClearSkew() { }
    private void StartReferencePick() { }
    private void ClearReference(CalibrationAxis axis) { }
    private void StartAlignmentPick() { }
    private void ClearAlignment() { }
    private void RemoveCurrentDrawing() { }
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
    private void OpenManual() { }
    private void OpenSample() { }
}
