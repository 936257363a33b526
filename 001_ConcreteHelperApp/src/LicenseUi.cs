namespace ConcreteHelper.App;

public static class LicenseUi
{
    public static Task OfferPurchaseAsync(IWin32Window owner, ILicenseService license, string feature, string message) => Task.CompletedTask;
}
