/*
 * Immutable row records for the summary, concrete-grade and formwork tally tables hold stored
 * quantities and work out their totals each time they are read.
 */
namespace ConcreteHelper.App.Project;

public sealed record SummaryRow(string Floor, string Kind, int Count, double GrossM3, double DeductedM3, double NetM3, double ConcreteAdjustmentM3, double SideM2, double BottomM2, double ManualM2, double AdjustmentM2)
{
    /// <summary>
    /// Starts from NetM3 and does not subtract DeductedM3 again.
    /// </summary>
    public double TotalM3 => NetM3 + ConcreteAdjustmentM3;
    public double FormworkM2 => SideM2 + BottomM2 + ManualM2 + AdjustmentM2;
}

public sealed record GradeRow(string Grade, string Memo, int Count, double GrossM3, double DeductedM3, double NetM3, double AdjustmentM3, double LossRate, double OrderM3, double UnitPrice, double AmountYen)
{
    public double TotalM3 => NetM3 + AdjustmentM3;
}

public sealed record FormworkRow(string Type, string Floor, int Count, double SideM2, double BottomM2, double ManualM2, double AdjustmentM2, double Multiplier, double UnitPrice, double AmountYen)
{
    public double TotalM2 => SideM2 + BottomM2 + ManualM2 + AdjustmentM2;
    /// <summary>
    /// Scales the full four-part area, so a TotalM2 of 10 with Multiplier 1.2 gives 12.
    /// </summary>
    public double AdjustedM2 => TotalM2 * Multiplier;
}
