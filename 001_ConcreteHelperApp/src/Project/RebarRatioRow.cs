namespace ConcreteHelper.App.Project;

/// <summary>
/// 階 × 配筋種別の配筋比テーブル 1 行。
/// 重量 (kg)・体積 (m³)・配筋比 (kg/m³)・標準下限 / 上限 (kg/m³)・判定を保持する。
/// </summary>
public sealed record RebarRatioRow(
    string Floor,
    string Kind,
    double MassKg,
    double VolumeM3,
    double RatioKgPerM3,
    double MinKgPerM3,
    double MaxKgPerM3,
    string Judge);
