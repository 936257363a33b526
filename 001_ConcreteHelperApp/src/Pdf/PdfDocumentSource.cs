using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ConcreteHelper.App.Pdf;

/// <summary>A PDF drawing of the project: its bytes, page sizes in points, and page rendering through PDFium.</summary>
public sealed class PdfDocumentSource
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string DisplayName { get; init; } = "";
    /// <summary>The whole PDF file, saved with the project so it opens on another machine.</summary>
    public byte[] Bytes { get; init; } = [];
    public int PageCount => PageSizes.Count;
    /// <summary>Page sizes in PDF points.</summary>
    public IReadOnlyList<SizeF> PageSizes { get; init; } = [];

    public override string ToString() => DisplayName;

    /// <summary>Loads a PDF file; throws InvalidDataException when PDFium cannot read it.</summary>
    public static PdfDocumentSource Load(string path) =>
        FromBytes(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path), Guid.NewGuid());

    public static PdfDocumentSource FromBytes(byte[] bytes, string displayName, Guid id)
    {
        var sizes = Pdfium.Open(bytes, doc =>
        {
            var list = new List<SizeF>();
            int count = Pdfium.FPDF_GetPageCount(doc);
            for (int i = 0; i < count; i++)
            {
                Pdfium.FPDF_GetPageSizeByIndex(doc, i, out double w, out double h);
                list.Add(new SizeF((float)w, (float)h));
            }
            return list;
        });
        if (sizes.Count == 0) throw new InvalidDataException($"PDF を読み込めません: {displayName}");
        return new PdfDocumentSource { Id = id, DisplayName = displayName, Bytes = bytes, PageSizes = sizes };
    }

    /// <summary>Renders a page on white; scale is pixels per PDF point.</summary>
    public Bitmap RenderPage(int pageIndex, double scale)
    {
        var size = PageSizes[pageIndex];
        int w = Math.Max(1, (int)Math.Round(size.Width * scale)), h = Math.Max(1, (int)Math.Round(size.Height * scale));
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        Pdfium.Open(Bytes, doc =>
        {
            var page = Pdfium.FPDF_LoadPage(doc, pageIndex);
            if (page == IntPtr.Zero) return 0;
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                // BGRA in memory matches GDI+'s 32bpp ARGB, so PDFium draws straight into the bitmap.
                var target = Pdfium.FPDFBitmap_CreateEx(w, h, Pdfium.FPDFBitmap_BGRA, data.Scan0, data.Stride);
                Pdfium.FPDFBitmap_FillRect(target, 0, 0, w, h, 0xFFFFFFFF);
                Pdfium.FPDF_RenderPageBitmap(target, page, 0, 0, w, h, 0, Pdfium.FPDF_ANNOT);
                Pdfium.FPDFBitmap_Destroy(target);
            }
            finally
            {
                bmp.UnlockBits(data);
                Pdfium.FPDF_ClosePage(page);
            }
            return 0;
        });
        return bmp;
    }
}

/// <summary>The PDFium calls shared by the drawing sources and the PDF writer.</summary>
internal static class Pdfium
{
    public const int FPDFBitmap_BGRA = 4;
    public const int FPDF_ANNOT = 0x01;
    public const int FPDFBitmap_BGRx = 3;
    private static readonly object Gate = new();
    private static bool _initialized;

    /// <summary>Opens a document from memory for the call; PDFium is not thread safe, so calls are serialized.</summary>
    public static T Open<T>(byte[] bytes, Func<nint, T> use)
    {
        lock (Gate)
        {
            if (!_initialized) { FPDF_InitLibrary(); _initialized = true; }
            var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                var doc = FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), bytes.Length, IntPtr.Zero);
                if (doc == IntPtr.Zero) throw new InvalidDataException("PDF を読み込めません。");
                try { return use(doc); }
                finally { FPDF_CloseDocument(doc); }
            }
            finally { pin.Free(); }
        }
    }

    /// <summary>Runs PDFium calls on a document not loaded from bytes (the PDF writer) under the same lock.</summary>
    public static T Locked<T>(Func<T> use)
    {
        lock (Gate)
        {
            if (!_initialized) { FPDF_InitLibrary(); _initialized = true; }
            return use();
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int WriteBlock(nint self, nint data, nuint size);

    /// <summary>FPDF_FILEWRITE: a version and the block-writing callback.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileWrite { public int Version; public nint WriteBlock; }

    [DllImport("pdfium.dll")] public static extern void FPDF_InitLibrary();
    [DllImport("pdfium.dll")] public static extern nint FPDF_LoadMemDocument(nint data, int size, nint password);
    [DllImport("pdfium.dll")] public static extern void FPDF_CloseDocument(nint document);
    [DllImport("pdfium.dll")] public static extern int FPDF_GetPageCount(nint document);
    [DllImport("pdfium.dll")] public static extern int FPDF_GetPageSizeByIndex(nint document, int index, out double width, out double height);
    [DllImport("pdfium.dll")] public static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport("pdfium.dll")] public static extern void FPDF_ClosePage(nint page);
    [DllImport("pdfium.dll")] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint buffer, int stride);
    [DllImport("pdfium.dll")] public static extern void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
    [DllImport("pdfium.dll")] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport("pdfium.dll")] public static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport("pdfium.dll")] public static extern nint FPDF_CreateNewDocument();
    [DllImport("pdfium.dll")] public static extern nint FPDFPage_New(nint document, int index, double width, double height);
    [DllImport("pdfium.dll")] public static extern nint FPDFPageObj_NewImageObj(nint document);
    [DllImport("pdfium.dll")] public static extern int FPDFImageObj_SetBitmap(nint pages, int count, nint imageObject, nint bitmap);
    [DllImport("pdfium.dll")] public static extern int FPDFImageObj_SetMatrix(nint imageObject, double a, double b, double c, double d, double e, double f);
    [DllImport("pdfium.dll")] public static extern void FPDFPage_InsertObject(nint page, nint pageObject);
    [DllImport("pdfium.dll")] public static extern int FPDFPage_GenerateContent(nint page);
    [DllImport("pdfium.dll")] public static extern int FPDF_SaveAsCopy(nint document, ref FileWrite fileWrite, uint flags);
}
