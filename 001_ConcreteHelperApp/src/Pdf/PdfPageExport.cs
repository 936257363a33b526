namespace ConcreteHelper.App.Pdf;

public sealed class PdfPageExport : IDisposable
{
    public void AddPage(Bitmap image, SizeF pageSizePt) { }
    public bool Save(string path) => false;
    public void Dispose() { }
}
