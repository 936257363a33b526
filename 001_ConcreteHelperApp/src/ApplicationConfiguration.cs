namespace ConcreteHelper.App;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
