using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Reporting;

public static class QuantityExport
{
    public static string Title(ReportKind kind) => kind.ToString();
    public static List<string[]> Rows(ReportKind kind, ConcreteProject project, QuantityCalculator calculator) => [];
    public static string Build(ReportKind kind, ConcreteProject project, QuantityCalculator calculator, string separator) => "";
}
