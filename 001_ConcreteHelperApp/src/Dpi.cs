namespace ConcreteHelper.App;

public static class Dpi
{
    public static int Scale(int logical, Control control) => logical;
    public static Size Scale(Size logical, Control control) => logical;
    public static int Unscale(int physical, Control control) => physical;
}
