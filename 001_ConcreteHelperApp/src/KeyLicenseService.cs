namespace ConcreteHelper.App;

public sealed class KeyLicenseService : ILicenseService
{
    public bool IsPurchased => false;
    public bool CanPrint => false;
    public bool CanExport => false;
}
