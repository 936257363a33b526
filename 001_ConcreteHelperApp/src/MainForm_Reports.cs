using ConcreteHelper.App.Project;

namespace ConcreteHelper.App;

// Scaffold: owned by the quantity tables work.
public sealed partial class MainForm
{
    private void BuildBottomTabs() { }
    private void RefreshBottomTabs() { }
    private void CopyReport(ReportKind kind) { }
    private void CopyFormula(FormulaTarget target, bool perMember) { }
    private void ShowReports() { }
}
