namespace ConcreteHelper.App.Pdf;

public sealed class PdfDocumentSource
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string DisplayName { get; init; } = "";
    public int PageCount => PageSizes.Count;
    public IReadOnlyList<SizeF> PageSizes { get; init; } = [];
}
