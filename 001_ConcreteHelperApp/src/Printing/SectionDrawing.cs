/*
 * Draws a cross-section onto any Graphics. Render reserves margins through PlotArea, pads the
 * vertical range and picks one scale for both axes. It then builds a SectionPlot, which every
 * later step uses to place distances and levels. Drawing runs in a fixed order (ground fill, level
 * lines, members, distance axis), so members paint over the ground and the level lines. Render
 * returns null without drawing when the model is empty or the area is too small; otherwise it
 * returns the mapping.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

using ConcreteHelper.App.Project;
using ConcreteHelper.App.Views;

namespace ConcreteHelper.App.Printing;

/// <summary>
/// 断面図の描画。基準高さを左端に、距離を横軸に取るので、部材の相対位置がそのまま見える。
/// </summary>
public static class SectionDrawing
{
    /// <summary>断面図を描き、座標の対応を返す。描けないときは null を返す。</summary>
    public static SectionPlot? Render(
        Graphics g, SectionModel model, RectangleF bounds, float unit, string fontFamily,
        SectionBox? hover = null)
    {
        if (model.IsEmpty) return null;

        var plot = PlotArea(bounds, unit);
        // PlotArea clamps width and height at zero, so bounds smaller than the margins also end
        // here with null.
        if (plot.Width < 40 * unit || plot.Height < 40 * unit) return null;

        double low = Math.Min(model.MinLevelMm, model.GlLevelMm);
        double high = Math.Max(model.MaxLevelMm, model.GlLevelMm);

        // 上下に余白を取る。
        double pad = Math.Max(300, (high - low) * 0.08);
        // Worked example: levels 0 to 3000 with GL 0 give pad = max(300, 240) = 300, so the range
        // becomes -300 to 3300.
        low -= pad;
        high += pad;

        // 縦横とも同じ縮尺で領域に収める。
        double scale = Math.Min(
            plot.Width / model.LengthMm,
            plot.Height / (high - low));

        // Continuing with a 600 × 300 plot and a 20000 mm section: scale = min(0.03, 300/3600) =
        // 0.03. The width then fits exactly, and the 192 units left over vertically are split
        // evenly, so the bottom origin sits 96 units above plot.Bottom.
        var map = new SectionPlot(
            scale,
            plot.Left + (float)((plot.Width - model.LengthMm * scale) / 2),
            plot.Bottom - (float)((plot.Height - (high - low) * scale) / 2),
            low);

        g.SmoothingMode = SmoothingMode.AntiAlias;

        DrawGround(g, model, plot, map);
        DrawLevels(g, model, plot, map, low, high, unit, fontFamily);

        // Boxes are drawn in model order, so a later box, including a white-filled void, covers
        // earlier ones where they overlap.
        foreach (var box in model.Boxes)
            DrawBox(g, box, map, unit, fontFamily, hover);

        DrawDistanceAxis(g, model, plot, map, unit, fontFamily);

        return map;
    }

    // ------------------------------------------------------------------
    //  配置
    // ------------------------------------------------------------------

    public static RectangleF PlotArea(RectangleF bounds, float unit)
    {
        // The left and bottom margins leave room for the level labels, drawn to the left of
        // plot.Left, and for the distance axis, drawn below plot.Bottom.
        float left = 84 * unit;   // 高さの目盛り
        float right = 14 * unit;
        float top = 14 * unit;
        float bottom = 34 * unit; // 距離の目盛り
        return new RectangleF(
            bounds.Left + left,
            bounds.Top + top,
            Math.Max(0, bounds.Width - left - right),
            Math.Max(0, bounds.Height - top - bottom));
    }

    // ------------------------------------------------------------------
    //  地面と基準フロア
    // ------------------------------------------------------------------

    /// <summary>地面より下は土の色にして、断面らしく見せる。</summary>
    private static void DrawGround(Graphics g, SectionModel model, RectangleF plot, SectionPlot map)
    {
        float gl = map.Y(model.GlLevelMm);
        // When GL maps at or below the bottom edge nothing is filled; when it lies above the top,
        // the fill starts at plot.Top instead.
        if (gl >= plot.Bottom) return;

        float top = Math.Max(gl, plot.Top);
        using var brush = new SolidBrush(Color.FromArgb(246, 242, 233));
        g.FillRectangle(brush, plot.Left, top, plot.Width, plot.Bottom - top);
    }

    private static void DrawLevels(
        Graphics g, SectionModel model, RectangleF plot, SectionPlot map, double low, double high, float unit, string fontFamily)
    {
        using var font = new Font(fontFamily, 8F);
        using var textBrush = new SolidBrush(Color.FromArgb(110, 114, 120));

        // Levels outside the padded range are dropped. Levels that are equal after rounding to
        // three decimals share one line, with their names joined by ・.
        var levels = model.Levels
            .Where(level => level.LevelMm >= low && level.LevelMm <= high)
            .GroupBy(level => Math.Round(level.LevelMm, 3))
            .OrderBy(group => group.Key)
            .ToList();

        // 近すぎる文字は詰まるので描かない。
        float lastLabel = float.NegativeInfinity;

        foreach (var group in levels)
        {
            float py = map.Y(group.Key);

            bool ground = group.Any(level => level.IsGround);
            // A group is drawn as ground (a thicker solid line) if any of its levels is a ground
            // level; otherwise it gets a thin dashed line.
            using var pen = ground
                ? new Pen(Color.FromArgb(150, 130, 100), 1.4F * unit)
                : new Pen(Color.FromArgb(214, 218, 224), 1F * unit) { DashStyle = DashStyle.Dash };

            g.DrawLine(pen, plot.Left, py, plot.Right, py);

            string label = string.Join("・", group.Select(level => level.Name)) + " " + Signed(group.Key);
            var size = g.MeasureString(label, font);

            // Groups come in ascending order, so each label is compared only with the last drawn
            // one. A skipped label still keeps its line, and lastLabel stays put, so the next
            // label is measured from the last one actually shown.
            if (Math.Abs(py - lastLabel) < size.Height) continue;
            lastLabel = py;

            g.DrawString(label, font, textBrush,
                plot.Left - size.Width - 4 * unit,
                py - size.Height / 2);
        }
    }

    // ------------------------------------------------------------------
    //  部材
    // ------------------------------------------------------------------

    private static void DrawBox(
        Graphics g, SectionBox box, SectionPlot map, float unit, string fontFamily, SectionBox? hover)
    {
        var rect = map.RectOf(box);

        // 極端に薄い部材でも見失わないよう、最小の太さを確保する。
        if (rect.Width < 0.6F * unit) rect.Width = 0.6F * unit;
        if (rect.Height < 0.6F * unit) rect.Height = 0.6F * unit;

        // Hover is matched by reference, so only the same SectionBox instance is highlighted.
        bool focus = ReferenceEquals(hover, box);

        // Voids are filled opaque white so they cut out whatever was drawn beneath them, then get
        // a dashed outline.
        if (box.IsVoid)
        {
            using var brush = new SolidBrush(Color.White);
            g.FillRectangle(brush, rect);
            using var pen = new Pen(Color.FromArgb(120, 124, 130), (focus ? 2F : 1.2F) * unit)
            {
                DashStyle = DashStyle.Dash,
            };
            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }
        else
        {
            // Solid members use their own colour at alpha 95, or 150 while hovered, so level lines
            // and overlapped members still show through.
            using var brush = new SolidBrush(Color.FromArgb(focus ? 150 : 95, box.Color));
            g.FillRectangle(brush, rect);
            using var pen = new Pen(box.Color, (focus ? 2.4F : 1.2F) * unit);
            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }

        DrawBoxLabel(g, box, rect, unit, fontFamily);
    }

    /// <summary>部材名。幅か高さが足りないときは描かない（文字が部材からはみ出すのを防ぐ）。</summary>
    private static void DrawBoxLabel(Graphics g, SectionBox box, RectangleF rect, float unit, string fontFamily)
    {
        if (box.Name.Length == 0) return;

        using var font = new Font(fontFamily, 8F);
        var size = g.MeasureString(box.Name, font);

        // The label needs 4 units of horizontal and 2 units of vertical clearance beyond its
        // measured size.
        if (rect.Width < size.Width + 4 * unit || rect.Height < size.Height + 2 * unit) return;

        using var brush = new SolidBrush(box.IsVoid ? Color.FromArgb(110, 114, 120) : Darken(box.Color));
        g.DrawString(box.Name, font, brush,
            rect.X + (rect.Width - size.Width) / 2,
            rect.Y + (rect.Height - size.Height) / 2);
    }

    private static void DrawDistanceAxis(
        Graphics g, SectionModel model, RectangleF plot, SectionPlot map, float unit, string fontFamily)
    {
        float y = plot.Bottom + 6 * unit;
        using var pen = new Pen(Color.FromArgb(170, 175, 182), unit);
        g.DrawLine(pen, map.X(0), y, map.X(model.LengthMm), y);

        // 目盛りが詰まり過ぎないように間隔を決める。キリの良いところだけを使う。
        double step = 500;
        // Takes the first candidate that reaches 60 units on the page. For example, at scale 0.03
        // and unit 1, 500 gives 15 and 1000 gives 30, so 2000 (60) is chosen. If none reaches it,
        // step stays at 50000.
        foreach (double candidate in new[] { 500d, 1000, 2000, 5000, 10000, 20000, 50000 })
        {
            step = candidate;
            if ((candidate * map.Scale) >= 60 * unit) break;
        }

        using var font = new Font(fontFamily, 8F);
        using var textBrush = new SolidBrush(Color.FromArgb(110, 114, 120));

        // The 1e-6 tolerance keeps the final tick when the sum lands just above LengthMm. Ticks
        // are labelled in metres, so 1500 mm prints as 1.5.
        for (double d = 0; d <= model.LengthMm + 1e-6; d += step)
        {
            float px = map.X(d);
            g.DrawLine(pen, px, y, px, y + 4 * unit);

            string text = $"{d / 1000:0.#}";
            var size = g.MeasureString(text, font);
            g.DrawString(text, font, textBrush, px - size.Width / 2, y + 4 * unit);
        }

        // The total length is right-aligned to the end of the axis line and placed just above it.
        string total = $"L = {model.LengthMm / 1000:0.000} m";
        var totalSize = g.MeasureString(total, font);
        g.DrawString(total, font, textBrush,
            map.X(model.LengthMm) - totalSize.Width, y - totalSize.Height - 2 * unit);
    }

    /// <summary>
    /// Zero prints as ±0. Other values get an explicit sign and group separators from the current
    /// culture, e.g. +1,200 where commas are used.
    /// </summary>
    private static string Signed(double mm) =>
        mm == 0 ? "±0" : mm.ToString("+#,0;-#,0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Scales each channel to 60 %; the three-argument FromArgb makes the result opaque even for a
    /// translucent input.
    /// </summary>
    private static Color Darken(Color color) =>
        Color.FromArgb(color.R * 6 / 10, color.G * 6 / 10, color.B * 6 / 10);
}
