using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Printing;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Ui;

public static class MeasureDrawing
{
    public static Bitmap Render(ConcreteProject project, PdfDocumentSource doc, int pageIndex, double scale, bool legend, DrawingColorBy colorBy)
        => new(1, 1);
}
