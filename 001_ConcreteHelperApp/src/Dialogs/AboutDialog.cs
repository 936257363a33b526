namespace ConcreteHelper.App.Dialogs;

public sealed class AboutDialog : DpiAwareForm
{
    public AboutDialog(ILicenseService license) { }
}
