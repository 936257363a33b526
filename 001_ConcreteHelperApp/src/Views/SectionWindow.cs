namespace ConcreteHelper.App.Views;

public sealed class SectionWindow : DpiAwareForm
{
}
