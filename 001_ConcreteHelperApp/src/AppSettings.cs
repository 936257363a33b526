namespace ConcreteHelper.App;

public sealed class AppSettings
{
    public int WindowX { get; set; } = -1;
    public int WindowY { get; set; } = -1;
    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 800;
    public bool WindowMaximized { get; set; }
    public int SidePanelWidth { get; set; } = 280;
    public int SummaryHeight { get; set; } = 160;
    public bool SidePanelVisible { get; set; } = true;
    public bool SnapEnabled { get; set; } = true;
    public bool ShowFormwork { get; set; }
    public bool RotateViewWithSkew { get; set; }
    public bool ShowCalibration { get; set; } = true;
    public static AppSettings Load() => new();
    public void Save() { }
}
