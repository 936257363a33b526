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

    protected override void OnLoad(EventArgs e)
    {
        // Buttons keep their written size but grow to their text: where the UI font is missing
        // (e.g. under Mono) a taller fallback font would otherwise wrap the text out of sight.
        GrowButtons(Controls);
        base.OnLoad(e);
    }

    private static void GrowButtons(Control.ControlCollection controls)
    {
        foreach (Control c in controls)
        {
            if (c is Button button) button.AutoSize = true;
            GrowButtons(c.Controls);
        }
    }
}
