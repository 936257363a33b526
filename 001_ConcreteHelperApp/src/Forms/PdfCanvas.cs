using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Forms;

/// <summary>Scaffold of the page view. Points are PDF points from the page's top-left corner, Y down.</summary>
public sealed class PdfCanvas : Control
{
    public ConcreteProject? Project { get; set; }
    public QuantityCalculator? Calculator { get; set; }
    public PdfDocumentSource? Document { get; private set; }
    public int PageIndex { get; private set; }
    public double ZoomPercent { get; private set; } = 100;
    public PageCalibration? Calibration { get; set; }
    public void ShowPage(PdfDocumentSource? doc, int page) { Document = doc; PageIndex = page; Invalidate(); }
    public void ZoomBy(double factor) { }
    public void FitToWindow() { }
    public void SetZoomPercent(int percent) { }
    /// <summary>Lets the user pick count points on the page; done gets them in page points. Esc cancels.</summary>
    public void PickPoints(int count, Func<int, string> hint, Action<List<PointF>> done) { }
}
