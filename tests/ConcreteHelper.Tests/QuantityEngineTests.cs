using ConcreteHelper.Quantity;

namespace ConcreteHelper.Tests;

public class QuantityEngineTests
{
    private static Prism Box(double x0, double y0, double x1, double y1, double bottom, double top, int order) => new()
    {
        Id = Guid.NewGuid(),
        Outline = [new Pt(x0, y0), new Pt(x1, y0), new Pt(x1, y1), new Pt(x0, y1)],
        BottomMm = bottom,
        TopMm = top,
        Order = order,
        Deduct = true,
        CountFormwork = true,
    };

    [Fact]
    public void LaterPrismLosesSharedVolume()
    {
        // Two 1000 x 1000 x 1000 boxes overlapping by 500 mm in X.
        var first = Box(0, 0, 1000, 1000, 0, 1000, 0);
        var second = Box(500, 0, 1500, 1000, 0, 1000, 1);
        var result = QuantityEngine.Compute([first, second], null, new QuantityOptions { GlLevelMm = -1000 });

        Assert.Equal(1.0, result[first.Id].NetM3, 6);
        Assert.Equal(1.0, result[second.Id].GrossM3, 6);
        Assert.Equal(0.5, result[second.Id].DeductedM3, 6);
        Assert.Equal(0.5, result[second.Id].NetM3, 6);
    }
}
