/*
 * Holds one pour-zone summary line for each zone, date and grade; its total volume adds the
 * adjustment to the net volume.
 */
using ConcreteHelper.App.Model;

namespace ConcreteHelper.App.Project;

/// <summary>打設区画集計の1行（区画、日付、グレード単位）。</summary>
public sealed record PourRow(
    string Zone,
    string Date,
    string Grade,
    int Count,
    double NetM3,     // 梁型控除後の正味コンクリート
    double AdjustmentM3, // 加減算
    double LossRate,  // 規格ロス率 0.05 = 5%
    double OrderM3,   // 発注m3
    double FormworkM2) // 型枠面積
{
    public double TotalM3 => NetM3 + AdjustmentM3;
}
