/*
 * Four immutable positional records hold rebar analysis result rows; they carry data only and,
 * being records, compare by value across all fields.
 */
namespace ConcreteHelper.App.Project;

public sealed record RebarSizeRow(
    string Floor,
    string Size,
    string Steel,
    double Bars,
    double LengthM,
    double MassKg,
    double JointPlaces);

/// <summary>
/// Members is an integer count, while bar counts in the other rows are doubles.
/// </summary>
public sealed record RebarPartRow(
    string Floor,
    string Kind,
    string Size,
    int Members,
    double MassKg);

public sealed record RebarMemberRow(
    string Floor,
    string Kind,
    string Name,
    string Template,
    string Detail,
    string Size,
    double Bars,
    double LengthM,
    string Formula,
    double MassKg,
    string Note);

/// <summary>
/// LengthNote and CountNote are free text stored beside the LengthM and Bars values.
/// </summary>
public sealed record RebarLengthRow(
    string Floor,
    string Kind,
    string Name,
    string Template,
    string Detail,
    string Size,
    string LengthNote,
    double LengthM,
    string CountNote,
    double Bars,
    double TotalLengthM,
    double UnitMassKgPerM,
    double MassKg,
    string Note);
