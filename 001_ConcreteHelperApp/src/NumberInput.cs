/*
 * Parses numbers in the current culture after full-width characters are converted to half-width
 * and spaces are trimmed; Value returns 0 for unparsable text.
 */
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App;

/// <summary>全角数字を含む入力欄の数値を読み取る。</summary>
public static class NumberInput
{
    public static bool TryParse(string text, out double value) =>
        double.TryParse(Formula.ToHalfWidth(text).Trim(), out value);

    public static bool TryParseInt(string text, out int value) =>
        int.TryParse(Formula.ToHalfWidth(text).Trim(), out value);

    /// <summary>読み取れない入力は 0 とみなす。</summary>
    public static double Value(string text) => TryParse(text, out var value) ? value : 0d;
}
