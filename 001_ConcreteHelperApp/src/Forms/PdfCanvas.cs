using ConcreteHelper.App.Pdf;

namespace ConcreteHelper.App.Forms;

public sealed class PdfCanvas : Control
{
    public int PageIndex { get; private set; }
    public double ZoomPercent { get; private set; } = 100;
    public PageCalibration? Calibration { get; set; }
    public void ZoomBy(double factor) { }
    public void FitToWindow() { }
    public void SetZoomPercent(int percent) { }
}
