/*
 * Gives toolbars a shared flat pale-blue look. Apply assigns one renderer instance and the
 * background color to each bar passed in. The renderer's color table sets the begin, middle and
 * end gradient colors of the bar surfaces to the same Back color, so they draw flat. Hover,
 * pressed and checked buttons get their own darker blues with matching borders.
 */
namespace ConcreteHelper.App;

/// <summary>ツールバーを淡い青の平坦な配色で描く共通スタイル。</summary>
public static class ToolbarStyle
{
    public static void Apply(params ToolStrip[] bars)
    {
        foreach (var bar in bars)
        {
            // All styled bars share this renderer and its color table, so a change to either shows
            // on every bar.
            bar.Renderer = SharedRenderer;
            bar.BackColor = Back;
        }
    }

    public static readonly Color Back = Color.FromArgb(232, 240, 250);
    public static readonly Color Border = Color.FromArgb(198, 213, 232);

    /// <summary>
    /// RoundedEdges is off, so toolbar corners are drawn square.
    /// </summary>
    private static readonly ToolStripProfessionalRenderer SharedRenderer =
        new ConcreteHelper.App.Pdf.SplitButtonCheckRenderer(new BlueColorTable()) { RoundedEdges = false };

    private sealed class BlueColorTable : ProfessionalColorTable
    {
        public BlueColorTable()
        {
            // The base table is told not to use system colors, so the palette does not follow the
            // Windows theme.
            UseSystemColors = false;
        }

        public override Color ToolStripGradientBegin => Back;
        public override Color ToolStripGradientMiddle => Back;
        public override Color ToolStripGradientEnd => Back;
        public override Color ToolStripBorder => Border;
        public override Color ToolStripContentPanelGradientBegin => Back;
        public override Color ToolStripContentPanelGradientEnd => Back;
        public override Color ToolStripPanelGradientBegin => Back;
        public override Color ToolStripPanelGradientEnd => Back;
        /// <summary>
        /// The near-white light line and the Border-colored dark line together draw the separator.
        /// </summary>
        public override Color SeparatorLight => Color.FromArgb(246, 250, 255);
        public override Color SeparatorDark => Border;

        public override Color ButtonSelectedGradientBegin => Color.FromArgb(210, 227, 248);
        public override Color ButtonSelectedGradientMiddle => Color.FromArgb(210, 227, 248);
        public override Color ButtonSelectedGradientEnd => Color.FromArgb(196, 217, 244);
        public override Color ButtonSelectedBorder => Color.FromArgb(120, 165, 220);
        public override Color ButtonSelectedHighlight => Color.FromArgb(210, 227, 248);
        public override Color ButtonSelectedHighlightBorder => Color.FromArgb(120, 165, 220);

        public override Color ButtonPressedGradientBegin => Color.FromArgb(168, 198, 236);
        public override Color ButtonPressedGradientMiddle => Color.FromArgb(168, 198, 236);
        public override Color ButtonPressedGradientEnd => Color.FromArgb(150, 185, 230);
        public override Color ButtonPressedBorder => Color.FromArgb(90, 140, 200);
        public override Color ButtonPressedHighlight => Color.FromArgb(168, 198, 236);
        public override Color ButtonPressedHighlightBorder => Color.FromArgb(90, 140, 200);

        public override Color ButtonCheckedGradientBegin => Color.FromArgb(186, 210, 240);
        public override Color ButtonCheckedGradientMiddle => Color.FromArgb(186, 210, 240);
        public override Color ButtonCheckedGradientEnd => Color.FromArgb(186, 210, 240);
        public override Color ButtonCheckedHighlight => Color.FromArgb(186, 210, 240);
        public override Color ButtonCheckedHighlightBorder => Color.FromArgb(90, 140, 200);

        public override Color OverflowButtonGradientBegin => Back;
        public override Color OverflowButtonGradientMiddle => Back;
        /// <summary>
        /// Only the end of the overflow button gradient shifts to the hover blue; the rest stays
        /// Back.
        /// </summary>
        public override Color OverflowButtonGradientEnd => Color.FromArgb(210, 227, 248);
    }
}
