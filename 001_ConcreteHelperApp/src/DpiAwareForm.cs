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
        // An auto-sized form sizes itself by its filling child under Mono, so that child is made as
        // wide as the bars docked above or below it (e.g. the button row).
        if (AutoSize)
        {
            int widest = Controls.Cast<Control>().Where(c => c.Dock is DockStyle.Top or DockStyle.Bottom)
                .Select(c => c.PreferredSize.Width).DefaultIfEmpty(0).Max();
            foreach (Control c in Controls)
                if (c.Dock == DockStyle.Fill && c.MinimumSize.Width < widest) c.MinimumSize = new Size(widest, c.MinimumSize.Height);
        }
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
