/*
 * Evaluates arithmetic typed into a formula field. TryEvaluate first maps full-width digits,
 * operators and bracket variants to half-width and trims the result. It then runs a
 * recursive-descent Parser over the string, turning any FormatException the parser throws into the
 * error message. Evaluate and IsValid are thin wrappers over TryEvaluate. Inside Parser,
 * Expression (+ -) calls Term (* /), which calls Factor (unary signs, parentheses, numbers). All
 * three advance the single shared cursor At.
 */
using System.Globalization;
using System.Text;

namespace ConcreteHelper.Quantity;

/// <summary>
/// 数式入力欄で使う式の計算。
/// 全角の数字・記号・括弧を半角に直してから計算する。
/// </summary>
public static class Formula
{
    /// <summary>
    /// 式を計算する。
    /// 四則演算と括弧だけを使える。全角で書かれた式は半角に直して計算する。
    /// 空欄は 0 として成功扱い、0 除算や計算できない値は失敗扱いにする。
    /// </summary>
    public static bool TryEvaluate(string? text, out double value, out string? error)
    {
        value = 0;
        error = null;

        var source = Normalize(text ?? "").Trim();
        // Blank input succeeds with value 0 and no error, so IsValid("") is true and Evaluate("")
        // returns 0.
        if (source.Length == 0) return true;

        var parser = new Parser(source);
        try
        {
            value = parser.Parse();
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }

        // A zero divisor is already rejected in Term. This check catches results that overflow
        // double, such as a product of two values near double.MaxValue, which gives infinity.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            error = "計算できません（0 で割っていませんか）。";
            return false;
        }

        return true;
    }

    /// <summary>計算した値。式として読めないときは null</summary>
    public static double? Evaluate(string? text)
        => TryEvaluate(text, out var value, out _) ? value : null;

    /// <summary>式として計算できる（空欄も含む）か</summary>
    public static bool IsValid(string? text)
        => TryEvaluate(text, out _, out _);

    /// <summary>
    /// 全角の数字・記号を半角に、各種の括弧を ( ) に直す。
    /// </summary>
    public static string ToHalfWidth(string text) => Normalize(text ?? "");

    /// <summary>
    /// 全角の数字・演算記号を半角に、各種の括弧を ( ) に直し、
    /// タブと全角スペースを半角スペースにする。
    /// </summary>
    private static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Full-width digits are shifted by their offset from '０'. Three dash-like characters,
            // including the long-vowel mark, become '-'. A full-width comma becomes ',', which
            // Parser then rejects.
            var mapped = c switch
            {
                >= '０' and <= '９' => (char)(c - '０' + '0'),
                '．' => '.',
                '，' => ',',
                '＋' => '+',
                '−' or 'ー' or '－' => '-',
                '×' or '＊' => '*',
                '÷' or '／' => '/',
                '［' or '｛' or '【' or '〔' or '（' or '[' or '{' => '(',
                '］' or '｝' or '】' or '〕' or '）' or ']' or '}' => ')',
                _ => c,
            };
            // Parser.Skip steps over ' ' only, so tabs and full-width spaces must be turned into
            // it. Other whitespace inside the text, such as a newline, remains and causes a format
            // error.
            sb.Append(mapped is '\t' or '\u3000' ? ' ' : mapped);
        }
        return sb.ToString();
    }

    /// <summary>数値と括弧だけで書かれた式の読み手（再帰降下）</summary>
    private sealed class Parser
    {
        private readonly string Source;
        /// <summary>
        /// Shared cursor into Source. Each parsing method leaves it just past what it consumed.
        /// </summary>
        private int At;

        public Parser(string text)
        {
            Source = text;
        }

        /// <summary>式 全体を読み、末尾に余りがあれば失敗にする</summary>
        public double Parse()
        {
            var value = Expression();
            Skip();
            // Leftover input fails here. For example, in "2 3" the Expression reads 2 and stops at
            // '3', which raises the error.
            if (At < Source.Length)
                throw new FormatException($"「{Source[At]}」は式に使えません。");
            return value;
        }

        /// <summary>空白を飛ばす</summary>
        private void Skip()
        {
            while (At < Source.Length && Source[At] == ' ')
                At++;
        }

        /// <summary>加減算</summary>
        private double Expression()
        {
            var value = Term();
            Skip();
            // The loop folds from the left, so "8-3-2" is (8-3)-2 = 3.
            while (At < Source.Length && (Source[At] == '+' || Source[At] == '-'))
            {
                var op = Source[At++];
                var right = Term();
                Skip();
                value = op == '+' ? value + right : value - right;
            }
            return value;
        }

        /// <summary>乗除算</summary>
        private double Term()
        {
            var value = Factor();
            Skip();
            while (At < Source.Length && (Source[At] == '*' || Source[At] == '/'))
            {
                var op = Source[At++];
                var right = Factor();
                Skip();
                // right is the value of a whole factor, so "1/(2-2)" fails here too, not only a
                // literal 0.
                if (op == '/' && right == 0) throw new FormatException("0 で割ることはできません。");
                value = op == '*' ? value * right : value / right;
            }
            return value;
        }

        /// <summary>値・括弧・符号</summary>
        private double Factor()
        {
            Skip();
            if (At >= Source.Length) throw new FormatException("式が途中で終わっています。");

            // Unary signs recurse and bind tighter than * and /, so "--2" is 2 and "-2*3" is
            // (-2)*3.
            if (Source[At] == '+')
            {
                At++;
                return Factor();
            }
            if (Source[At] == '-')
            {
                At++;
                return -Factor();
            }
            if (Source[At] == '(')
            {
                At++;
                var inner = Expression();
                Skip();
                if (At >= Source.Length || Source[At] != ')') throw new FormatException("カッコが閉じていません。");
                At++;
                return inner;
            }

            var start = At;
            // Any run of digits and dots is collected. ".5" parses as 0.5, while "1.2.3" is
            // gathered whole and then rejected by TryParse below.
            while (At < Source.Length && ((Source[At] >= '0' && Source[At] <= '9') || Source[At] == '.'))
                At++;
            // At is in range here, because the check at the top of Factor already ran. An operator
            // in the wrong place, such as the '*' in "2+*3", is reported by this line.
            if (start == At) throw new FormatException($"「{Source[At]}」は式に使えません。");

            var number = Source[start..At];
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new FormatException($"「{number}」を数値として読めません。");
            return value;
        }
    }
}
