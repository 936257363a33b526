namespace ConcreteHelper.App;

/// <summary>
/// ソフトと外部サイトの場所をまとめる。
/// </summary>
public static class SiteInfo
{
    /// <summary>ダウンロード・購入（Vector）のページ。</summary>
    public const string PurchaseUrl = "https://www.vector.co.jp/";

    /// <summary>問い合わせの宛先。</summary>
    public const string SupportMail = "support@concrete-tool.example";
}
