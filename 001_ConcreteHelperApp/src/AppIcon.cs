namespace ConcreteHelper.App;

/// <summary>
/// The application icon. There is no icon art yet: this is a blank placeholder (a plain grey
/// square) until the real icon is drawn.
/// </summary>
public static class AppIcon
{
    private static Icon? _icon;

    public static void Apply(Form form) => form.Icon = _icon ??= Blank();

    private static Icon Blank()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);
            using var brush = new SolidBrush(Color.FromArgb(150, 154, 160));
            g.FillRectangle(brush, 3, 3, 26, 26);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
