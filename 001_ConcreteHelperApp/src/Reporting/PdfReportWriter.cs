namespace ConcreteHelper.App.Reporting;

public static class PdfReportWriter
{
    public static void Write(ReportDocument document, string path) { }
}
