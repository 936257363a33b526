/*
 * Unit tests for the Quantity library on its own: prism volumes and formwork, column rebar,
 * formula parsing, wall junction kinds, the page-to-building transform and section cuts. Every
 * input is built in code in millimetres, so each expected value can be checked by hand.
 */
using ConcreteHelper.Quantity;

namespace ConcreteHelper.Tests;

public class QuantityEngineTests
{
    /// <summary>
    /// An axis-aligned box prism; in the overlap test the prism with the higher Order loses the
    /// shared volume, and face is the area compared with the void threshold.
    /// </summary>
    private static Prism Box(double x0, double y0, double x1, double y1, double bottom, double top, int order, double face = 0) => new()
    {
        FaceAreaM2 = face,
        Id = Guid.NewGuid(),
        Outline = [new Pt(x0, y0), new Pt(x1, y0), new Pt(x1, y1), new Pt(x0, y1)],
        BottomMm = bottom,
        TopMm = top,
        Order = order,
    };

    [Fact]
    public void LaterPrismLosesSharedVolumeAndFormworkIsCounted()
    {
        // Two 1000 x 1000 x 1000 boxes standing 1000 mm above ground, overlapping by 500 mm in X.
        var first = Box(0, 0, 1000, 1000, 1000, 2000, 0);
        var second = Box(500, 0, 1500, 1000, 1000, 2000, 1);
        // Both bottoms stand 1000 mm above a GL of 0 and are expected as formwork: 1.0 m² under
        // the first box and the 0.5 m² left to the second.
        var result = QuantityEngine.Compute([first, second], null, new QuantityOptions { GlLevelMm = 0 });

        Assert.Equal(1.0, result[first.Id].NetM3, 6);
        Assert.Equal(1.0, result[second.Id].GrossM3, 6);
        Assert.Equal(0.5, result[second.Id].DeductedM3, 6);
        Assert.Equal(0.5, result[second.Id].NetM3, 6);
        // The joined solid is 1500 x 1000: its perimeter 5 m by 1 m of height, and 1.5 m² of bottom.
        Assert.Equal(5.0, result.TotalSideM2, 6);
        Assert.Equal(1.5, result.TotalBottomM2, 6);
        Assert.Equal(1.0, result.FormworkOf(first.Id).BottomM2, 6);
        Assert.Equal(0.5, result.FormworkOf(second.Id).BottomM2, 6);
        // 5 m² of sides plus 1.5 m² of bottom.
        Assert.Equal(6.5, result.TotalFormworkM2, 6);
    }

    [Fact]
    public void SmallVoidIsIgnoredAndLargeVoidIsDeducted()
    {
        var slab = Box(0, 0, 4000, 4000, 0, 200, 0);
        var small = Box(0, 0, 500, 500, 0, 200, 0, face: 0.25);
        var large = Box(1000, 1000, 3000, 3000, 0, 200, 0, face: 4);
        // The small void's 0.25 m² face is below the 0.5 m² threshold; the large one's 4 m² is
        // not.
        var options = new QuantityOptions { MinVoidFaceAreaM2 = 0.5, GlLevelMm = -1000 };

        var result = QuantityEngine.Compute([slab], [small, large], options);

        Assert.Equal(3.2, result[slab.Id].GrossM3, 6);
        // 4 × 4 × 0.2 = 3.2 m³ less the 2 × 2 × 0.2 = 0.8 m³ void.
        Assert.Equal(2.4, result[slab.Id].NetM3, 6);
    }
}

public class RebarEngineTests
{
    [Fact]
    public void ColumnMainBarsTakeStoryHeightAndLap()
    {
        var shape = new RebarShape(RebarPart.Column, WidthMm: 600, DepthMm: 600, HeightMm: 3000, Count: 2);
        var lines = new[] { new RebarLine { Role = RebarRole.Main, Size = "D19", Count = 4 } };

        var bars = RebarEngine.Compute(shape, lines, new RebarRules(LapFactor: 40));

        var main = Assert.Single(bars);
        // One joint below 7 m: 3000 + 40d (760) = 3.76 m per bar, 4 bars x 2 columns.
        Assert.Equal(3.76, main.LengthM, 6);
        Assert.Equal(8, main.Bars);
        // D19 is taken at 2.25 kg/m: 8 bars × 3.76 m × 2.25.
        Assert.Equal(8 * 3.76 * 2.25, main.MassKg, 6);
        Assert.Equal(8, main.JointPlaces);
    }
}

public class FormulaTests
{
    [Fact]
    public void FullWidthDigitsAreRead()
    {
        Assert.True(Formula.TryEvaluate("（１．５＋２）×２", out var value, out _));
        Assert.Equal(7.0, value, 9);
        // Division by zero is reported as a failure with an error text.
        Assert.False(Formula.TryEvaluate("1/0", out _, out var error));
        Assert.NotNull(error);
        // Expression turns full-width digits, brackets and operators into plain ASCII.
        Assert.Equal("(1.5+2)*2", EstimateFormula.Expression("（１．５＋２）＊２"));
    }
}

public class WallJunctionTests
{
    [Fact]
    public void CornerTeeAndCrossAreTold()
    {
        WallLine W(double x1, double y1, double x2, double y2) => new(Guid.NewGuid(), x1, y1, x2, y2);
        // An L at (0,0), a T where the middle wall ends on the bottom one, a cross in the middle.
        var walls = new List<WallLine>
        {
            W(0, 0, 10000, 0), W(0, 0, 0, 10000),
            W(5000, 0, 5000, 10000),
            W(2000, 5000, 8000, 5000),
        };

        // Keyed by junction point; ToDictionary throws if two junctions share one.
        var kinds = WallJunctions.Find(walls).ToDictionary(j => (j.X, j.Y), j => j.Kind);

        Assert.Equal(WallJunctionKind.Corner, kinds[(0, 0)]);
        Assert.Equal(WallJunctionKind.Tee, kinds[(5000, 0)]);
        Assert.Equal(WallJunctionKind.Cross, kinds[(5000, 5000)]);
    }
}

public class BuildingTransformTests
{
    [Fact]
    public void BothAnchorsMapOntoBuildingPoints()
    {
        // The page anchors run along +Y while the building anchors run along +X, both 5000 apart,
        // so the transform is a quarter turn at scale 1.
        var t = BuildingTransform.FromAnchors(new Pt(100, 200), new Pt(100, 5200), new Pt(0, 0), new Pt(5000, 0))!.Value;

        var a = t.ToBuilding(new Pt(100, 200));
        var b = t.ToBuilding(new Pt(100, 5200));
        Assert.Equal(0, a.X, 6); Assert.Equal(0, a.Y, 6);
        Assert.Equal(5000, b.X, 6); Assert.Equal(0, b.Y, 6);
        var back = t.ToPage(new Pt(5000, 0));
        Assert.Equal(100, back.X, 6); Assert.Equal(5200, back.Y, 6);
        // A point off the anchor line keeps its side: page +X is building -Y after the quarter turn.
        var off = t.ToBuilding(new Pt(1100, 200));
        Assert.Equal(0, off.X, 6); Assert.Equal(-1000, off.Y, 6);
        // Coincident page anchors give no direction, and no transform is expected.
        Assert.Null(BuildingTransform.FromAnchors(new Pt(1, 1), new Pt(1, 1), new Pt(0, 0), new Pt(1, 0)));
    }
}

public class SectionCutTests
{
    [Fact]
    public void LineAcrossRectangleGivesItsInterval()
    {
        var rect = new List<Pt> { new(1000, 0), new(3000, 0), new(3000, 1000), new(1000, 1000) };

        // The cut at y = 500 enters the rectangle at x = 1000 and leaves it at x = 3000.
        var cut = Assert.Single(SectionCut.Intervals(rect, new Pt(0, 500), new Pt(4000, 500)));

        Assert.Equal(1000, cut.FromMm, 6);
        Assert.Equal(3000, cut.ToMm, 6);
    }
}
