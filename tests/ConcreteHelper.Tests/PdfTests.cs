/*
 * Writes two red bitmaps as PDF pages of different sizes, loads the file back, and checks each
 * page size and that the image covers the rendered page.
 */
using ConcreteHelper.App.Pdf;

namespace ConcreteHelper.Tests;

public class PdfTests
{
    [Fact]
    public void ExportedPagesOpenAgainWithTheirSizesAndImages()
    {
        var path = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.pdf");
        SizeF[] sizes = [new(842, 595), new(420, 297)];
        using (var export = new PdfPageExport())
        {
            // With no pages added, Save reports failure.
            Assert.False(export.Save(path));
            foreach (var size in sizes)
            {
                // A 200 × 100 bitmap placed on pages of other proportions.
                using var image = new Bitmap(200, 100);
                using (var g = Graphics.FromImage(image)) g.Clear(Color.Red);
                export.AddPage(image, size);
            }
            Assert.True(export.Save(path));
        }
        try
        {
            var doc = PdfDocumentSource.Load(path);
            Assert.Equal(sizes, doc.PageSizes);
            // The image fills the page: its colour shows at the corners of the rendered page.
            using var page = doc.RenderPage(1, 0.5);
            // Pixels 2 px in from opposite corners.
            foreach (var (x, y) in new[] { (2, 2), (page.Width - 3, page.Height - 3) })
                Assert.Equal(Color.Red.ToArgb(), page.GetPixel(x, y).ToArgb());
        }
        finally { File.Delete(path); }
    }
}
