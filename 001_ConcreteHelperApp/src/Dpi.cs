using System.Runtime.CompilerServices;

namespace ConcreteHelper.App;

/// <summary>Logical (96 dpi) sizes to the device pixels of a control, and back.</summary>
public static class Dpi
{
    public static int Scale(int logical, Control control) => (int)Math.Round(logical * DpiOf(control) / 96.0);

    public static Size Scale(Size logical, Control control) =>
        new(Scale(logical.Width, control), Scale(logical.Height, control));

    public static int Unscale(int physical, Control control) => (int)Math.Round(physical * 96.0 / DpiOf(control));

    private static int DpiOf(Control control)
    {
        try
        {
            return DeviceDpi(control);
        }
        catch (MissingMethodException)
        {
            // Mono's WinForms has no Control.DeviceDpi (.NET 4.7); the screen's dpi stands in.
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(g.DpiX);
        }
    }

    // Kept apart so a runtime without the property fails here, inside the try above.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DeviceDpi(Control control) => control.DeviceDpi;
}
