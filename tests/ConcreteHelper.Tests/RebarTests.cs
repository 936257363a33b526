using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.Tests;

public class RebarTests
{
    [Fact]
    public void DefaultBeamTemplateGivesBarsWithStandardLapAnchorageAndCover()
    {
        var project = new ConcreteProject();
        var doc = new PdfDocumentSource { DisplayName = "plan", PageSizes = [new SizeF(842, 595)] };
        project.AddDrawing(doc);
        // 100 pt on the page is 10 m, so 1 pt = 100 mm.
        project.GetOrCreateCalibration(doc, 0).SetReference(CalibrationAxis.X, new PointF(0, 0), new PointF(100, 0), 10000);
        var beam = project.Kinds.First(k => k.Name == "梁");
        var beamTemplate = project.RebarTemplates.First(t => t.KindId == beam.Id);
        // A 6 m band with no columns at its ends, so the span stays 6000 mm.
        var member = new Member
        {
            DrawingId = doc.Id, Shape = ShapeKind.Band, KindId = beam.Id, FloorId = project.Floors[1].Id,
            WidthMm = 400, HeightMm = 600, Points = { new PointF(10, 10), new PointF(70, 10) },
            RebarTemplateId = beamTemplate.Id,
        };
        project.AddMember(member);

        var calculator = new RebarCalculator(project);
        var bars = calculator.Of(member);

        Assert.Equal(RebarPart.Beam, calculator.PartOf(member));
        Assert.All(bars, b => Assert.True(b.MassKg > 0));
        // Top through bars: min(end 4, centre 2) = 2 × D22, 6000 + anchorage 35d × 2 + one lap 40d
        // = 6000 + 1540 + 880 mm.
        var through = bars.Single(b => b.Role == RebarRole.Main && b.Face == RebarFace.Top && b.Zone == RebarZone.All);
        Assert.Equal(2, through.Bars);
        Assert.Equal(8.42, through.LengthM, 6);
        // Hoops: the beam cover of 40 mm off each side, plus two 6d hooks of D10.
        var hoop = bars.First(b => b.Role == RebarRole.Shear);
        Assert.Equal(2 * (320 + 520 + 60) / 1000.0, hoop.LengthM, 6);
        Assert.True(calculator.MassKgOf(member) > 0);
    }
}
