namespace ConcreteHelper.App;

/// <summary>
/// Base of the main window and every dialog. Sizes in the code are written for 96 dpi; the form
/// scales them to the monitor's dpi, and again when a window moves to a monitor of another dpi
/// (WinForms rescales AutoScaleMode.Dpi forms on WM_DPICHANGED by itself).
/// </summary>
public class DpiAwareForm : Form
{
    public DpiAwareForm()
    {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
    }
}
