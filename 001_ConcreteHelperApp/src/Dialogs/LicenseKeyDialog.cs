namespace ConcreteHelper.App.Dialogs;

public sealed class LicenseKeyDialog : DpiAwareForm
{
    public LicenseKeyDialog(KeyLicenseService license) { }
}
