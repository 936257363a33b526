/*
 * Reports whether the program is purchased and may print or export.
 */
namespace ConcreteHelper.App;

public interface ILicenseService
{
    bool IsPurchased { get; }
    bool CanPrint { get; }
    bool CanExport { get; }
}
