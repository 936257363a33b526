/*
 * Maps section distances and levels in millimetres to drawing coordinates, with scale and origin
 * chosen by the caller and higher levels plotted higher on screen.
 */
using System.Drawing;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Printing;

/// <summary>
/// 断面の距離・高さ (mm) から描画座標への変換。
/// 縮尺と原点は描く側が決める。
/// </summary>
public sealed record SectionPlot(double Scale, float OriginX, float OriginY, double BottomLevelMm)
{
    public float X(double distanceMm) => OriginX + (float)(distanceMm * Scale);

    /// <summary>
    /// With Scale 0.1, OriginY 500 and bottom 1000, level 3000 maps to 500 − 200 = 300.
    /// </summary>
    public float Y(double levelMm) => OriginY - (float)((levelMm - BottomLevelMm) * Scale);

    /// <summary>
    /// The top level gives the smaller Y, so it is the rectangle's top; width is positive when ToMm
    /// exceeds FromMm.
    /// </summary>
    public RectangleF RectOf(SectionBox box) =>
        RectangleF.FromLTRB(X(box.FromMm), Y(box.TopMm), X(box.ToMm), Y(box.BottomMm));
}
