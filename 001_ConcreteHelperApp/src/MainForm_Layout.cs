/*
 * Builds the main window and keeps its views in step with the open project. The constructor
 * creates the menu and bars, applies the saved panel sizes and toggles, and docks the controls. It
 * then builds the canvas, side panel and bottom tabs before setting the first title and toolbar
 * state. _project, _calculator and _current are the shared state: SetProject replaces the project
 * and its calculator together, and ShowDrawing chooses the drawing and page. ProjectEdited is the
 * path every edit takes to mark the project dirty, drop cached quantities and redraw through
 * RefreshAll.
 */
using System.Diagnostics;
using ConcreteHelper.App.Forms;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App;

// MainForm のうち画面の組み立て、表示中の図面、変更後の再描画を担う部分。
public sealed partial class MainForm
{
    private readonly ILicenseService _license = new KeyLicenseService();
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly MenuStrip _menu = new();
    private readonly ToolStrip _toolBar = new() { GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStrip _navBar = new() { GripStyle = ToolStripGripStyle.Hidden };
    private readonly PdfCanvas _canvas = new() { Dock = DockStyle.Fill };
    private readonly ToolStripComboBox _drawingBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly ToolStripButton _firstPage = new("|◀") { ToolTipText = "先頭のページ" };
    private readonly ToolStripButton _prevPage = new("◀") { ToolTipText = "前のページ" };
    private readonly ToolStripButton _nextPage = new("▶") { ToolTipText = "次のページ" };
    private readonly ToolStripButton _lastPage = new("▶|") { ToolTipText = "末尾のページ" };
    private readonly ToolStripLabel _pageLabel = new("- / -");
    private readonly ToolStripLabel _zoomLabel = new("-");
    private readonly ToolStripButton _snapButton = new("スナップ") { CheckOnClick = true };
    private readonly ToolStripButton _formworkButton = new("型枠") { CheckOnClick = true };
    private readonly ToolStripButton _faceButton = new("面の型枠") { CheckOnClick = true };
    private readonly ToolStripButton _listButton = new("一覧") { CheckOnClick = true, ToolTipText = "部材の一覧を表示します" };
    /// <summary>
    /// Keyed by DrawMode so the control for a mode can be found from the mode alone; BuildToolBar
    /// fills _modeButtons with one button per mode.
    /// </summary>
    private readonly Dictionary<DrawMode, ToolStripButton> _modeButtons = [];
    private readonly Dictionary<DrawMode, ToolStripMenuItem> _modeItems = [];
    private ToolStripMenuItem _firstPageItem = null!, _prevPageItem = null!, _nextPageItem = null!, _lastPageItem = null!;
    private ToolStripMenuItem _rotateViewItem = null!, _showCalibrationItem = null!;
    private ToolStripMenuItem _snapMenuItem = null!, _formworkMenuItem = null!, _faceMenuItem = null!;
    private readonly Panel _side = new() { Dock = DockStyle.Right, Width = 280 };
    private readonly Splitter _sideSplitter = new() { Dock = DockStyle.Right };
    private readonly TabControl _bottomTabs = new() { Dock = DockStyle.Bottom, Height = 160 };
    private readonly Splitter _bottomSplitter = new() { Dock = DockStyle.Bottom };
    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _hintLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _calibrationLabel = new();

    private ConcreteProject _project = new();
    /// <summary>
    /// Computes quantities for one project. SetProject recreates it whenever _project is replaced,
    /// so the two never refer to different projects.
    /// </summary>
    private QuantityCalculator _calculator;
    /// <summary>
    /// The drawing shown on the canvas; null before one is shown or when the project has no
    /// drawings.
    /// </summary>
    private PdfDocumentSource? _current;
    private DrawMode _mode = DrawMode.Select;

    public MainForm(string? openPath)
    {
        // The calculator is built from the initial project before anything that reads quantities
        // runs.
        _calculator = new QuantityCalculator(_project);
        Font = new Font("Yu Gothic UI", 9f);
        AppIcon.Apply(this);
        KeyPreview = true;
        AllowDrop = true;
        // A drag is accepted, shown as a copy, only when it carries files; anything else shows the
        // no-drop cursor.
        DragEnter += (_, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += OnFileDragDrop;

        BuildMenu();
        BuildToolBar();
        BuildNavBar();
        _status.Items.AddRange([_hintLabel, _calibrationLabel]);

        _side.Width = Dpi.Scale(_settings.SidePanelWidth, this);
        _bottomTabs.Height = Dpi.Scale(_settings.SummaryHeight, this);
        _listButton.Checked = _settings.SidePanelVisible;
        _snapButton.Checked = _settings.SnapEnabled;
        _formworkButton.Checked = _settings.ShowFormwork;
        // The side panel and its splitter are shown or hidden together, both at start and whenever
        // the list button toggles, so a hidden panel never leaves a stray splitter.
        _side.Visible = _sideSplitter.Visible = _listButton.Checked;
        _listButton.CheckedChanged += (_, _) => _side.Visible = _sideSplitter.Visible = _listButton.Checked;

        // Docked controls are laid out in reverse order of addition: the canvas fills what is left.
        Controls.Add(_canvas);
        Controls.Add(_sideSplitter);
        Controls.Add(_side);
        Controls.Add(_bottomSplitter);
        Controls.Add(_bottomTabs);
        Controls.Add(_navBar);
        Controls.Add(_toolBar);
        Controls.Add(_status);
        Controls.Add(_menu);
        MainMenuStrip = _menu;
        ToolbarStyle.Apply(_menu, _toolBar, _navBar);

        // These calls run after the controls are docked. The title, the toolbar state and the mode
        // hint are set last, once the project, calculator and canvas are in place.
        BuildCanvas();
        BuildSidePanel();
        BuildBottomTabs();
        RestorePlacement();
        UpdateTitle();
        UpdateToolbarState();
        SetHint(ModeTips[_mode]);
        // Opening waits for Shown, so a load error's message box appears over a visible window
        // rather than during construction.
        if (openPath is not null) Shown += (_, _) => OpenPath(openPath);
    }

    private void BuildToolBar()
    {
        // Adds one toolbar button per DrawMode value. Any mode other than the five named ones
        // takes the last label.
        foreach (DrawMode mode in Enum.GetValues(typeof(DrawMode)))
        {
            var text = mode switch
            {
                DrawMode.Select => "選択", DrawMode.Rectangle => "長方形", DrawMode.Band => "帯",
                DrawMode.Polygon => "多角形", DrawMode.Circle => "円", _ => "開口",
            };
            var button = new ToolStripButton(text) { ToolTipText = ModeTips[mode] };
            // Each iteration's mode is a separate captured variable, so each button switches to
            // its own mode.
            button.Click += (_, _) => SetMode(mode);
            _modeButtons[mode] = button;
            _toolBar.Items.Add(button);
        }
        _toolBar.Items.Add(new ToolStripSeparator());
        _snapButton.ToolTipText = "PDF の線の端点・交点と、配置済みの部材の角・辺へ打点を吸着させます";
        _formworkButton.ToolTipText = "選んでいる部材が受け持つ型枠を図面に描きます（側面＝太線／下面＝斜線）";
        _faceButton.ToolTipText = "図面の上で面をクリックして、その面だけ型枠種別（板種）を変えます (Esc で終了)";
        _toolBar.Items.AddRange([_snapButton, _formworkButton, _faceButton]);
        BuildToolBarExtras();
        _toolBar.Items.Add(new ToolStripSeparator());
        _toolBar.Items.Add(_listButton);
    }

    private void BuildNavBar()
    {
        _firstPage.Click += (_, _) => GoToPage(0);
        _prevPage.Click += (_, _) => MovePage(-1);
        _nextPage.Click += (_, _) => MovePage(1);
        // Guarded because with no drawing shown there is no page count to jump to.
        _lastPage.Click += (_, _) => { if (Current != null) GoToPage(Current.PageCount - 1); };
        _drawingBox.SelectedIndexChanged += (_, _) =>
        {
            // The doc != _current check stops the SelectedItem assignment in ShowDrawing from
            // calling ShowDrawing again and resetting the view to page 0.
            if (_drawingBox.SelectedItem is PdfDocumentSource doc && doc != _current) ShowDrawing(doc, 0);
        };
        _navBar.Items.AddRange([new ToolStripLabel("図面:"), _drawingBox, new ToolStripSeparator(),
            _firstPage, _prevPage, _pageLabel, _nextPage, _lastPage, new ToolStripSeparator(),
            new ToolStripLabel("表示倍率:"), _zoomLabel]);
    }

    private PdfDocumentSource? Current => _current;

    /// <summary>
    /// Null when no drawing is shown or the shown page has no calibration; AddWithDialog then falls
    /// back to a default PageCalibration.
    /// </summary>
    private PageCalibration? Calibration => _project.TryGetCalibration(_current, _canvas.PageIndex);

    /// <summary>Shows a drawing of the project at the given page.</summary>
    private void ShowDrawing(PdfDocumentSource? doc, int page)
    {
        // _current is set before the combo box is refilled, so the SelectedIndexChanged raised
        // below already sees this drawing as current.
        _current = doc;
        // Items cannot be changed while a DataSource is bound, so the binding is cleared first.
        // The list is then rebuilt from the project's drawings, so added or removed drawings
        // appear.
        _drawingBox.ComboBox.DataSource = null;
        _drawingBox.Items.Clear();
        foreach (var d in _project.Drawings) _drawingBox.Items.Add(d);
        if (doc is not null) _drawingBox.SelectedItem = doc;
        _canvas.ShowPage(doc, page);
        UpdateToolbarState();
        RefreshAll();
    }

    /// <summary>Puts another project in the window, e.g. after New or Open.</summary>
    private void SetProject(ConcreteProject project)
    {
        // The spot list was built for the old project, so it is closed before the switch.
        _spotList?.Close();
        _project = project;
        _calculator = new QuantityCalculator(project);
        _canvas.Project = project;
        _canvas.Calculator = _calculator;
        // Shows the first drawing at page 0, or an empty canvas when the new project has no
        // drawings; through ShowDrawing this also refreshes every view.
        ShowDrawing(project.Drawings.FirstOrDefault(), 0);
    }

    /// <summary>Every edit of the project ends here: dirty flag, fresh quantities, redraw.</summary>
    private void ProjectEdited()
    {
        _project.MarkDirty();
        // Invalidating drops quantities computed before the edit, so the refresh below recomputes
        // them.
        _calculator.Invalidate();
        RefreshAll();
    }

    /// <summary>Redraws the canvas and refreshes the lists and tables from the project.</summary>
    private void RefreshAll()
    {
        // The canvas repaint is only queued. The side list, bottom tables, calibration status and
        // title are rebuilt right away from the current project and calculator.
        _canvas.Invalidate();
        RefreshSidePanel();
        RefreshBottomTabs();
        UpdateCalibrationStatus();
        UpdateTitle();
    }

    private void SetHint(string text) => _hintLabel.Text = text;

    private void UpdateTitle()
    {
        var state = _license.IsPurchased ? "" : "（体験版）";
        // For example, a changed project named A in the trial shows as *A - 建築コンクリートヘルパー（体験版）.
        Text = $"{(_project.Dirty ? "*" : "")}{_project.DisplayName} - 建築コンクリートヘルパー{state}";
    }

    /// <summary>Opens the system viewer for a file; tells where it is when none opens it.</summary>
    private void OpenWithShell(string path)
    {
        try
        {
            // UseShellExecute lets the system pick the program associated with the file type,
            // instead of starting the file as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing file or no associated program, shows the path so the
            // user can open the file by hand.
            MessageBox.Show(this, $"ファイルを開けませんでした。\n{path}\n\n{ex.Message}", "開く",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
