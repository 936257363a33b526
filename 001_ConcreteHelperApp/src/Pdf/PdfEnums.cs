/*
 * Enumerations for calibration axis, picked shape and snap kind.
 */
namespace ConcreteHelper.App.Pdf;

public enum CalibrationAxis
{
    X,
    Y,
}

public enum PickShape
{
    Line,
    Rectangle,
    Polyline,
}

public enum SnapKind
{
    Endpoint,
    Intersection,
    OnLine,
}
