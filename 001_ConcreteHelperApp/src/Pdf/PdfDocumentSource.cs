namespace ConcreteHelper.App.Pdf;

/// <summary>Scaffold of a loaded PDF drawing.</summary>
public sealed class PdfDocumentSource
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string DisplayName { get; init; } = "";
    public byte[] Bytes { get; init; } = [];
    public int PageCount => PageSizes.Count;
    /// <summary>Page sizes in PDF points.</summary>
    public IReadOnlyList<SizeF> PageSizes { get; init; } = [];
    public override string ToString() => DisplayName;
    /// <summary>Loads a PDF file (throws on an unreadable file).</summary>
    public static PdfDocumentSource Load(string path) => throw new NotImplementedException();
    /// <summary>A drawing from PDF bytes, e.g. read back from a project file.</summary>
    public static PdfDocumentSource FromBytes(byte[] bytes, string displayName, Guid id) => throw new NotImplementedException();
    /// <summary>Renders a page on white; scale is pixels per PDF point.</summary>
    public Bitmap RenderPage(int pageIndex, double scale) => new(1, 1);
}
