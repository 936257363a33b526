namespace ConcreteHelper.App;

/// <summary>
/// A stand-in for the vendor's key check. Licence keys are checked by the vendor, which cannot be
/// reached from this build, so this service refuses every key and the program runs as the trial:
/// no printing to a printer, no export, and only the first page of each PDF. It holds no key and
/// nothing passes its check.
/// </summary>
public sealed class KeyLicenseService : ILicenseService
{
    public bool IsPurchased => false;
    public bool CanPrint => false;
    public bool CanExport => false;

    /// <summary>The licence state as shown to the user.</summary>
    public static string StateName(ILicenseService license) => license.IsPurchased ? "製品版" : "体験版";

    /// <summary>Tries to register a key. Always refuses: the vendor's check cannot be reached.</summary>
    public bool TryActivate(string key, out string message)
    {
        message = key.Trim().Length == 0
            ? "ライセンスキーを入力してください。"
            : "このライセンスキーを確認できませんでした。" + Environment.NewLine
              + "販売元の認証に接続できないため、この版では登録できません。体験版のままお使いください。";
        return false;
    }
}
