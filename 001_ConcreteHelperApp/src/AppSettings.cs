using System.Text.Json;

namespace ConcreteHelper.App;

/// <summary>
/// Per-user window placement and view toggles, kept as JSON in the user's application data folder.
/// Read once at start and written when the main window closes.
/// </summary>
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

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ConcreteHelper", "settings.json");

    /// <summary>The saved settings; the defaults when none were saved or the file cannot be read.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged or locked file only costs the saved placement.
        }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Settings are a convenience; failing to write them must not stop the program closing.
        }
    }
}
