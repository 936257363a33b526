/*
 * Tests page calibration. A skew line and per-axis references turn page points, Y down, into mm
 * with Y up and back. Pages aligned by two anchors map into one shared building space, and
 * clearing an alignment leaves that space.
 */
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.Tests;

public class CalibrationTests
{
    /// <summary>
    /// Fails on null, then compares each coordinate within tol.
    /// </summary>
    private static void Near(PointF expected, PointF? actual, double tol = 0.01)
    {
        Assert.NotNull(actual);
        Assert.Equal(expected.X, actual!.Value.X, tol);
        Assert.Equal(expected.Y, actual.Value.Y, tol);
    }

    [Fact]
    public void SkewAndReferencesGiveMmWithYUpAndBack()
    {
        // The "horizontal" line runs 3-4-5 down to the right on the page (Y down); 500 pt = 5000 mm.
        var cal = new PageCalibration();
        Assert.Null(cal.ToMm(new PointF(1, 1)));
        cal.SetSkew(new PointF(0, 0), new PointF(400, 300));
        // The line is 500 pt long and set to 5000 mm, so 10 mm per pt along the skewed X axis.
        cal.SetReference(CalibrationAxis.X, new PointF(0, 0), new PointF(400, 300), 5000);
        Assert.True(cal.IsCalibrated);
        Near(new PointF(5000, 0), cal.ToMm(new PointF(400, 300)));

        // A point 500 pt square to the line, below it on the page: Y takes the X scale until set.
        var below = new PointF(-300, 400);
        // (-300, 400) dotted with the line direction (0.8, 0.6) is 0. Its 500 pt at 10 mm per pt
        // gives 5000 mm, negative because page Y points down.
        Near(new PointF(0, -5000), cal.ToMm(below));
        cal.SetReference(CalibrationAxis.Y, new PointF(0, 0), below, 2500);
        // After the Y reference, 500 pt is 2500 mm, or 5 mm per pt.
        Near(new PointF(0, -2500), cal.ToMm(below));
        Near(below, cal.FromMm(cal.ToMm(below)!.Value));
        Assert.Equal(2500, cal.DistanceMm(new PointF(0, 0), below)!.Value, 0.01);

        // Picked right to left, the same line gives the same skew and the same mm.
        var reversed = new PageCalibration { ReferenceX = cal.ReferenceX, ReferenceY = cal.ReferenceY };
        reversed.SetSkew(new PointF(400, 300), new PointF(0, 0));
        Assert.Equal(cal.RotationRad, reversed.RotationRad, 9);
        Near(cal.ToMm(below)!.Value, reversed.ToMm(below));
    }

    [Fact]
    public void AlignedPagesMapAnchorsAndShareBuildingSpace()
    {
        var project = new ConcreteProject();
        PdfDocumentSource Page(float x0)
        {
            var doc = new PdfDocumentSource { DisplayName = "plan", PageSizes = [new SizeF(842, 595)] };
            project.AddDrawing(doc);
            var cal = project.GetOrCreateCalibration(doc, 0);
            cal.SetReference(CalibrationAxis.X, new PointF(0, 0), new PointF(100, 0), 1000);
            // Two anchors at the same page point are rejected.
            Assert.False(cal.SetAlignment(new AlignmentAnchor { Page = new PointF(x0, 100) },
                new AlignmentAnchor { Page = new PointF(x0, 100) }));
            // These anchors are 200 pt apart, 2000 mm at 10 mm per pt, as are their building Y
            // values 3000 and 1000.
            Assert.True(cal.SetAlignment(new AlignmentAnchor { Page = new PointF(x0, 100), XMm = 5000, YMm = 3000 },
                new AlignmentAnchor { Page = new PointF(x0, 300), XMm = 5000, YMm = 1000 }));
            return doc;
        }

        var first = Page(100);
        // The second page has the same anchors 150 pt further right, so only its offset differs.
        var second = Page(250);
        var cal = project.TryGetCalibration(first, 0)!;
        foreach (var (page, x, y) in new[] { (new PointF(100, 100), 5000, 3000), (new PointF(100, 300), 5000, 1000) })
        {
            var mm = cal.ToMm(page)!.Value;
            var building = cal.Transform.ToBuilding(new Pt(mm.X, mm.Y));
            Assert.Equal(x, building.X, 3);
            Assert.Equal(y, building.Y, 3);
        }

        Assert.Equal(project.SpaceOf(first, 0), project.SpaceOf(second, 0));
        Assert.True(project.SpaceOf(first, 0).IsBuilding);
        project.TryGetCalibration(second, 0)!.ClearAlignment();
        Assert.NotEqual(project.SpaceOf(first, 0), project.SpaceOf(second, 0));
    }
}
