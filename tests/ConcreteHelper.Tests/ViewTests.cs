/*
 * Tests for rendering a measured drawing, building its legend, and cutting a section through it.
 * Each test starts from a new ConcreteProject, adds the one-page BlankPage drawing, and places
 * rectangles with Rect. It then calls MeasureDrawing or SectionBuilder on page 0 and checks
 * pixels, legend names or section boxes.
 */
using System.Text;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Printing;
using ConcreteHelper.App.Project;
using ConcreteHelper.App.Ui;

namespace ConcreteHelper.Tests;

public class ViewTests
{
    // A blank 300 x 200 pt page; PDFium rebuilds the missing cross-reference table.
    private static PdfDocumentSource BlankPage() => PdfDocumentSource.FromBytes(Encoding.ASCII.GetBytes(
        "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
        "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 300 200]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF"), "blank", Guid.NewGuid());

    /// <summary>
    /// Corners are given in page points and run around the rectangle from (x0, y0). First throws
    /// unless the project already has a kind with that name, so the tests depend on the default
    /// kinds.
    /// </summary>
    private static Member Rect(ConcreteProject project, PdfDocumentSource doc, string kind, float x0, float y0, float x1, float y1)
    {
        var member = new Member
        {
            DrawingId = doc.Id, Shape = ShapeKind.Rectangle, KindId = project.Kinds.First(k => k.Name == kind).Id,
            Points = { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) },
        };
        project.AddMember(member);
        return member;
    }

    [Fact]
    public void RenderFillsTheMemberInItsKindColourAtPageSizeTimesScale()
    {
        var project = new ConcreteProject();
        var doc = BlankPage();
        project.AddDrawing(doc);
        Rect(project, doc, "柱", 100, 50, 200, 150);

        // A scale of 2 turns the 300 x 200 pt page into a 600 x 400 bitmap. Pixel (220, 120) maps
        // to page point (110, 60), which is inside the 100..200 by 50..150 member.
        using var bmp = MeasureDrawing.Render(project, doc, 0, 2, legend: false, DrawingColorBy.Kind);

        Assert.Equal(new Size(600, 400), bmp.Size);
        var kindColor = project.Kinds.First(k => k.Name == "柱").Color;
        var inside = bmp.GetPixel(220, 120);
        // 80/255 of the kind colour over the white page.
        Assert.InRange(inside.R, 255 - (255 - kindColor.R) * 80 / 255 - 3, 255 - (255 - kindColor.R) * 80 / 255 + 3);
        Assert.InRange(inside.G, 255 - (255 - kindColor.G) * 80 / 255 - 3, 255 - (255 - kindColor.G) * 80 / 255 + 3);
        // Pixel (100, 350) maps to page x 50, left of the member, so it must stay plain white.
        Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(100, 350).ToArgb());
    }

    [Fact]
    public void HiddenMembersAreLeftOffAndPourZoneColoursGoInTheLegend()
    {
        var project = new ConcreteProject();
        var doc = BlankPage();
        project.AddDrawing(doc);
        var zone = new PourZone { Name = "1工区" };
        project.PourZones.Add(zone);
        Rect(project, doc, "柱", 10, 10, 50, 50).PourZoneId = zone.Id;
        Rect(project, doc, "梁", 100, 10, 150, 50).Visible = false;

        // The bitmap only gives DrawMembers a target; the test checks just the returned legend, so
        // its size doesn't matter.
        using var bmp = new Bitmap(10, 10);
        using var g = Graphics.FromImage(bmp);
        var legend = MeasureDrawing.DrawMembers(g, project, doc, 0, 1, DrawingColorBy.PourZone);

        Assert.Equal(["1工区"], legend.Select(e => e.Name));
    }

    [Fact]
    public void SectionAcrossTwoMembersGivesTheirBoxesAtTheirLevels()
    {
        var project = new ConcreteProject();
        var doc = BlankPage();
        project.AddDrawing(doc);
        // 1 pt = 100 mm.
        project.GetOrCreateCalibration(doc, 0).SetReference(CalibrationAxis.X, new(0, 0), new(100, 0), 10000);
        var column = Rect(project, doc, "柱", 50, 50, 60, 60);
        column.FloorId = project.Floors.First(f => f.Name == "1F").Id;
        column.HeightMm = 3000;
        var slab = Rect(project, doc, "スラブ", 40, 40, 120, 80);
        slab.FloorId = project.Floors.First(f => f.Name == "2F").Id;
        slab.Basis = LevelBasis.Top;
        slab.HeightMm = 200;

        // The cut runs along y 55 from x 30 to 130, which is 100 pt or 10000 mm.
        var model = SectionBuilder.Build(project, doc, 0, new(30, 55), new(130, 55));

        Assert.Equal(10000, model.LengthMm, 3);
        var c = Assert.Single(model.Boxes, b => b.MemberId == column.Id);
        // The column's x 50..60 lies 20..30 pt along the cut, which is 2000..3000 mm. It stands
        // from 0 up its 3000 mm height.
        Assert.Equal((2000, 3000, 0, 3000), (Math.Round(c.FromMm), Math.Round(c.ToMm), c.BottomMm, c.TopMm));
        var s = Assert.Single(model.Boxes, b => b.MemberId == slab.Id);
        // The slab's x 40..120 gives 1000..9000 mm. With a Top basis and 200 mm height, the
        // expected values put its top at 3000.
        Assert.Equal((1000, 9000, 2800, 3000), (Math.Round(s.FromMm), Math.Round(s.ToMm), s.BottomMm, s.TopMm));
    }
}
