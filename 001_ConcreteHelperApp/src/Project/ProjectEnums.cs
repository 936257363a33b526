/*
 * Enumerations for copy placement, formula target (concrete or formwork), and the report kinds
 * that cover concrete, formwork, openings, formulas and rebar.
 */
namespace ConcreteHelper.App.Project;

public enum CopyPlacement
{
    SamePosition,
    Aligned,
}

public enum FormulaTarget
{
    Concrete,
    Formwork,
}

public enum ReportKind
{
    Summary,
    GradeSummary,
    FormworkSummary,
    PourZoneSummary,
    FormworkDetail,
    ConcreteDetail,
    Members,
    Deductions,
    Openings,
    FormulaConcrete,
    FormulaFormwork,
    RebarSummary,
    RebarByPart,
    RebarDetail,
    RebarLength,
    RebarRatio,
    RebarJoints,
    RebarTemplates,
}
