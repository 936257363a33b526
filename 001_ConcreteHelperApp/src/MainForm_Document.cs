/*
 * Manages the main window's toolbar state, saved window placement and close confirmation, and
 * holds the static tables for drawing modes and colors. UpdateToolbarState reads the current
 * document and the canvas page and zoom to set the navigation controls and labels, then runs the
 * other view updaters. RestorePlacement and StorePlacement move window geometry between the form
 * and _settings, scaling sizes to the current DPI on load and unscaling them on save.
 * OnFormClosing asks ConfirmDiscard first and saves placement and settings only when the close
 * goes ahead.
 */
using System.Text.Json;
using ConcreteHelper.App.Forms;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App;

// MainForm のうちツールバー状態、ウィンドウ配置の保存・復元、終了確認を担う部分。
public sealed partial class MainForm
{
    private void UpdateToolbarState()
    {
        var doc = Current;
        bool hasDrawing = doc is not null;
        // First and previous are enabled only from index 1 upward; for example, on page 0 of a
        // 5-page document both are off, while next and last stay on until index 4.
        _firstPage.Enabled = _prevPage.Enabled = hasDrawing && _canvas.PageIndex > 0;
        // When hasDrawing is false the && stops before doc! is read, so a null document is never
        // dereferenced.
        _lastPage.Enabled = _nextPage.Enabled = hasDrawing && _canvas.PageIndex < doc!.PageCount - 1;
        // The menu items copy the toolbar buttons' Enabled values, so these lines must run after
        // the buttons are set.
        _prevPageItem.Enabled = _firstPageItem.Enabled = _prevPage.Enabled;
        _nextPageItem.Enabled = _lastPageItem.Enabled = _nextPage.Enabled;
        // The page label is 1-based, so PageIndex 0 of 5 pages shows "1 / 5".
        _pageLabel.Text = hasDrawing ? $"{_canvas.PageIndex + 1} / {doc!.PageCount}" : "- / -";
        _zoomLabel.Text = hasDrawing ? $"{_canvas.ZoomPercent:0}%" : "-";
        _navBar.Visible = hasDrawing;
        _canvas.Calibration = Calibration;
        UpdateModeButtons();
        UpdateCalibrationStatus();
        UpdateOverlays();
        UpdateViewRotation();
    }

    private void RestorePlacement()
    {
        StartPosition = FormStartPosition.Manual;
        // Settings hold unscaled sizes, so they are scaled to this form's DPI and then clamped to
        // the working area of the primary screen, or of the first screen when there is no primary.
        int w = Dpi.Scale(_settings.WindowWidth, this);
        int h = Dpi.Scale(_settings.WindowHeight, this);
        var area = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
        Size = new Size(Math.Min(w, area.Width), Math.Min(h, area.Height));
        // A negative saved X or Y means no saved position, and the window is centred using the
        // already clamped size; for example, a 1920x1040 area at 0,0 with a 1200x800 window gives
        // (360,120).
        Location = _settings.WindowX >= 0 && _settings.WindowY >= 0
            ? new Point(_settings.WindowX, _settings.WindowY)
            : new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
        // Maximizing comes after the normal size and location are set, so restoring from maximized
        // returns to the saved bounds.
        if (_settings.WindowMaximized) WindowState = FormWindowState.Maximized;
    }

    private void StorePlacement()
    {
        _settings.WindowMaximized = WindowState == FormWindowState.Maximized;
        // When the window is maximized or minimized, RestoreBounds supplies the normal-state
        // rectangle; its sizes are unscaled to match Dpi.Scale in RestorePlacement.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowX = b.X;
        _settings.WindowY = b.Y;
        _settings.WindowWidth = Dpi.Unscale(b.Width, this);
        _settings.WindowHeight = Dpi.Unscale(b.Height, this);
        _settings.SidePanelWidth = Dpi.Unscale(_side.Width, this);
        _settings.SummaryHeight = Dpi.Unscale(_bottomTabs.Height, this);
        _settings.SidePanelVisible = _listButton.Checked;
        _settings.SnapEnabled = _snapButton.Checked;
        _settings.ShowFormwork = _formworkButton.Checked;
        _settings.RotateViewWithSkew = _rotateViewItem.Checked;
        _settings.ShowCalibration = _showCalibrationItem.Checked;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The base call raises FormClosing, so another handler may already have cancelled the
        // close; in that case no prompt is shown.
        base.OnFormClosing(e);
        if (e.Cancel) return;

        // If the user does not discard changes, the close is cancelled and nothing is saved.
        if (!ConfirmDiscard())
        {
            e.Cancel = true;
            return;
        }

        StorePlacement();
        _settings.Save();
    }

    /// <summary>打点モードごとの操作ガイド。</summary>
    private static readonly Dictionary<DrawMode, string> ModeTips = new()
    {
        [DrawMode.Select] = "部材を選んで編集します",
        [DrawMode.Rectangle] = "対角 2 点。柱・独立基礎・矩形スラブ",
        [DrawMode.Band] = "通り芯を打点して幅を与えます。梁・壁・地中梁",
        [DrawMode.Polygon] = "連続打点の閉多角形。L 字スラブ・不整形部分",
        [DrawMode.Circle] = "中心 → 円周上の 1 点。円柱・円形基礎",
        [DrawMode.Void] = "対角 2 点で開口（吹抜け・スラブ開口）を作ります。窓・ドアは「壁に開口」から",
    };

    /// <summary>打点モードを切り替えるショートカットキー。</summary>
    private static readonly Dictionary<DrawMode, Keys> ModeKeys = new()
    {
        [DrawMode.Rectangle] = Keys.F6,
        [DrawMode.Band] = Keys.F7,
        [DrawMode.Polygon] = Keys.F8,
    };

    private static readonly Color VoidColor = Color.FromArgb(40, 44, 52);
    private static readonly Color FormworkColor = Color.FromArgb(255, 128, 0);

    /// <summary>
    /// The first entry is the same color as FormworkColor.
    /// </summary>
    private static readonly Color[] FormworkPalette =
    {
        Color.FromArgb(255, 128, 0),
        Color.FromArgb(0, 150, 200),
        Color.FromArgb(120, 170, 40),
        Color.FromArgb(190, 60, 160),
        Color.FromArgb(120, 124, 130),
    };

    private void OnFileDragDrop(object? sender, DragEventArgs e) => OpenDropped(DroppedFiles(e));

    /// <summary>アプリに同梱したファイルを指定先へ複製し、読み取り専用属性を外す。</summary>
    internal static void CopyBundledFile(string name, string target)
    {
        // The existing target is overwritten, and the read-only flag is cleared afterwards in case
        // the copy carries it.
        File.Copy(Path.Combine(AppContext.BaseDirectory, name), target, true);
        var fi = new FileInfo(target);
        if (fi.IsReadOnly) fi.IsReadOnly = false;
    }

    /// <summary>
    /// 検討線分。属する文書とページ、図面上の始点 A と終点 B を持つ。
    /// </summary>
    private sealed record SectionLine(Guid DocId, int Page, PointF A, PointF B);

    /// <summary>
    /// Only Rectangle, Band and Polygon have shortcut keys in ModeKeys; every value has a guide
    /// text in ModeTips.
    /// </summary>
    private enum DrawMode
    {
        Select,
        Rectangle,
        Band,
        Polygon,
        Circle,
        Void,
    }
}
