namespace ConcreteHelper.App.Reporting;

public static class ExcelExport
{
    public static void Write(string path, CoverInfo? cover, IReadOnlyList<IReportPart> parts) { }
}
