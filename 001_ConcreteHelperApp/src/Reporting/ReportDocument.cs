using System.Drawing.Printing;

namespace ConcreteHelper.App.Reporting;

public sealed class ReportDocument : PrintDocument
{
    public ReportDocument(CoverInfo? cover, IReadOnlyList<IReportPart> parts, ILicenseService license, string projectName) { }
}
