using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ConcreteHelper.App.Pdf;

/// <summary>Writes a PDF whose pages are images, each filling a page of the given size in points.</summary>
public sealed class PdfPageExport : IDisposable
{
    private nint _doc;

    public void AddPage(Bitmap image, SizeF pageSizePt)
    {
        int w = image.Width, h = image.Height;
        // A 32 bpp copy without alpha on white, whatever the source format, is what PDFium takes as BGRx.
        using var rgb = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        using (var g = Graphics.FromImage(rgb))
        {
            g.Clear(Color.White);
            g.DrawImage(image, 0, 0, w, h);
        }
        var data = rgb.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            Pdfium.Locked(() =>
            {
                if (_doc == 0) _doc = Pdfium.FPDF_CreateNewDocument();
                var page = Pdfium.FPDFPage_New(_doc, Pdfium.FPDF_GetPageCount(_doc), pageSizePt.Width, pageSizePt.Height);
                var obj = Pdfium.FPDFPageObj_NewImageObj(_doc);
                // SetBitmap copies the pixels into the document, so the bitmap can go at once.
                var bitmap = Pdfium.FPDFBitmap_CreateEx(w, h, Pdfium.FPDFBitmap_BGRx, data.Scan0, data.Stride);
                Pdfium.FPDFImageObj_SetBitmap(0, 0, obj, bitmap);
                Pdfium.FPDFBitmap_Destroy(bitmap);
                // The image is a unit square; the matrix stretches it over the whole page.
                Pdfium.FPDFImageObj_SetMatrix(obj, pageSizePt.Width, 0, 0, pageSizePt.Height, 0, 0);
                Pdfium.FPDFPage_InsertObject(page, obj);
                Pdfium.FPDFPage_GenerateContent(page);
                Pdfium.FPDF_ClosePage(page);
                return 0;
            });
        }
        finally { rgb.UnlockBits(data); }
    }

    /// <summary>Writes the file; false when there is no page or PDFium fails. File errors throw.</summary>
    public bool Save(string path)
    {
        if (_doc == 0) return false;
        using var buffer = new MemoryStream();
        Pdfium.WriteBlock write = (_, data, size) =>
        {
            // unsigned long is 64 bits on Linux and 32 on Windows; a block is never larger than 4 GB.
            var bytes = new byte[(int)(uint)size];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            buffer.Write(bytes, 0, bytes.Length);
            return 1;
        };
        var writer = new Pdfium.FileWrite { Version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(write) };
        bool ok = Pdfium.Locked(() => Pdfium.FPDF_SaveAsCopy(_doc, ref writer, 0)) != 0;
        GC.KeepAlive(write);
        if (ok) File.WriteAllBytes(path, buffer.ToArray());
        return ok;
    }

    public void Dispose()
    {
        if (_doc == 0) return;
        Pdfium.Locked(() => { Pdfium.FPDF_CloseDocument(_doc); return 0; });
        _doc = 0;
    }
}
