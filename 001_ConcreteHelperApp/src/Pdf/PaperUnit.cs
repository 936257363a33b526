/*
 * Holds the millimetres in one PDF point (1/72 inch): 25.4 / 72.
 */
namespace ConcreteHelper.App.Pdf;

public static class PaperUnit
{
    public const double MmPerPt = 25.4 / 72.0;
}
