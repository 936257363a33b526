using System.Drawing.Printing;
using ConcreteHelper.App.Pdf;

namespace ConcreteHelper.App.Reporting;

/// <summary>帳票を印刷と同じ体裁で PDF にする。各ページを画像に描いて 1 ページずつ PDF に置く。</summary>
public static class PdfReportWriter
{
    /// <summary>Page images are drawn at this resolution (dots per inch).</summary>
    private const int Dpi = 200;

    public static void Write(ReportDocument document, string path)
    {
        var controller = new PreviewPrintController();
        var previous = document.PrintController;
        document.PrintController = controller;
        try
        {
            document.Print();
        }
        finally
        {
            document.PrintController = previous;
        }

        using var pdf = new PdfPageExport();
        var pages = controller.GetPreviewPageInfo();
        for (int i = 0; i < pages.Length; i++)
        {
            var page = pages[i];
            // PhysicalSize is the paper in 1/100 inch; the preview image (a metafile on Windows, a
            // bitmap under Mono) is redrawn onto a white bitmap of the paper at Dpi.
            var size = page.PhysicalSize;
            using (page.Image)
            using (var bitmap = new Bitmap(size.Width * Dpi / 100, size.Height * Dpi / 100))
            {
                bitmap.SetResolution(Dpi, Dpi);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(page.Image, 0, 0, bitmap.Width, bitmap.Height);
                }
                var sizePt = new SizeF(size.Width * 0.72f, size.Height * 0.72f);
                if (i < document.TurnedPages.Count && document.TurnedPages[i])
                {
                    bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    sizePt = new SizeF(sizePt.Height, sizePt.Width);
                }
                pdf.AddPage(bitmap, sizePt);
            }
        }
        if (!pdf.Save(path)) throw new IOException("PDF を保存できませんでした: " + path);
    }
}
