/*
 * Paints a ToolStripSplitButton background in the checked colour scheme when the item's Tag holds
 * the boolean true, and leaves every other item to the base professional renderer.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ConcreteHelper.App.Pdf;

/// <summary>
/// ToolStripSplitButton には Checked 状態が無いため、それを補う Renderer。
/// Item.Tag に true を入れた反転式ボタンだけを Checked と同じ配色で描く。
/// </summary>
public sealed class SplitButtonCheckRenderer : ToolStripProfessionalRenderer
{
    public SplitButtonCheckRenderer(ProfessionalColorTable colors) : base(colors) { }

    protected override void OnRenderSplitButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // The pattern matches only a boxed bool true, so a string "true" or any other Tag falls
        // back to default drawing.
        if (e.Item is not ToolStripSplitButton button || e.Item.Tag is not true)
        {
            base.OnRenderSplitButtonBackground(e);
            return;
        }

        var bounds = new Rectangle(Point.Empty, button.Size);
        // An empty size draws nothing, so no gradient brush is built over a zero-area rectangle.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        using (var fill = new LinearGradientBrush(
            bounds,
            ProfessionalColors.ButtonCheckedGradientBegin,
            ProfessionalColors.ButtonCheckedGradientEnd,
            LinearGradientMode.Vertical))
        {
            e.Graphics.FillRectangle(fill, bounds);
        }

        using var border = new Pen(ProfessionalColors.ButtonSelectedBorder);
        // Subtracting one from the width and height keeps the one-pixel border inside the item.
        e.Graphics.DrawRectangle(border, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        int splitX = button.DropDownButtonBounds.Left;
        // The divider at the drop-down arrow's left edge is drawn only when it lies strictly
        // inside the bounds, inset 2 px at the top and 3 px at the bottom.
        if (splitX > bounds.Left && splitX < bounds.Right)
            e.Graphics.DrawLine(border, splitX, bounds.Top + 2, splitX, bounds.Bottom - 3);
    }
}
