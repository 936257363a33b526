namespace ConcreteHelper.App;

public static class AppIcon
{
    public static void Apply(Form form) { }
}
