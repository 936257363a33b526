/*
 * Builds the text of an estimate's formula field. Numbers are written in invariant culture with a
 * fixed number of decimals. Labels are normalized so they cannot break the bracket comment syntax.
 * Term puts together Sign, Body and Label to form one entry, and Join stacks entries line by line.
 * Expression reuses Formula.ToHalfWidth, so a full-width formula is accepted here exactly when its
 * half-width form uses only the allowed characters.
 */
using System.Globalization;
using System.Text;

namespace ConcreteHelper.Quantity;

/// <summary>
/// 積算に転記できる式の書式。
/// </summary>
public static class EstimateFormula
{
    /// <summary>コメント（説明書き）を開く文字。</summary>
    public const char CommentOpen = '[';

    /// <summary>コメントを閉じる文字。<see cref="CommentOpen"/> と対になる。</summary>
    public const char CommentClose = ']';

    /// <summary>桁を落とした円周率。</summary>
    public const double Pi = 3.141593;

    /// <summary>積算の式（数式入力欄）で使う小数桁。</summary>
    public const int Decimals = 3;

    /// <summary>
    /// 値を小数 <paramref name="decimals"/> 桁の数字で書く（インバリアントカルチャ）。
    /// </summary>
    public static string Number(double value, int decimals = Decimals)
        => value.ToString("F" + decimals.ToString(), CultureInfo.InvariantCulture);

    /// <summary>ミリメートルをメートルに直して書く</summary>
    public static string Meters(double millimeters)
        => Number(millimeters / 1000.0);

    /// <summary>小数 <see cref="Decimals"/> 桁に四捨五入する。</summary>
    public static double Rounded(double value)
        => Math.Round(value, Decimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// 説明書きを正規化する。
    /// 連続する空白を 1 つにまとめて前後の空白を落とし、[ ] は全角の （ ） に置き換える。
    /// </summary>
    public static string Label(string? text)
    {
        // Null, empty or whitespace-only text gives "", and Term and Comment then write no
        // brackets at all.
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new StringBuilder(text!.Length);
        var pendingSpace = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // 空白は保留しておき、次に有効な文字が来たら 1 つの空白にする
                pendingSpace = sb.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }

            // Swapping [ and ] for full-width parentheses keeps a label from ending early, or
            // nesting inside, the comment that Term opens with CommentOpen.
            sb.Append(c switch
            {
                CommentOpen => '（',
                CommentClose => '）',
                _ => c,
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// 積算の式（数式入力欄）としてそのまま使える式か。
    /// 半角に直して空白を除き、数字と ( ) * / + - . だけでできていればその式を返す。
    /// それ以外の文字を含むときや空のときは null。
    /// </summary>
    public static string? Expression(string? formula)
    {
        if (string.IsNullOrWhiteSpace(formula)) return null;
        // Full-width digits, operators and every bracket shape become half-width, so "［１．５＋２］×３"
        // becomes "(1.5+2)*3" and is accepted.
        var normalized = Formula.ToHalfWidth(formula!);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (char.IsWhiteSpace(c)) continue;
            // Any other character rejects the whole formula, including the ',' that a full-width
            // comma maps to.
            if (char.IsDigit(c) || c is '(' or ')' or '*' or '/' or '+' or '-' or '.') sb.Append(c);
            else return null;
        }

        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// 積算の 1 項。区切りを挟まず続けて書く。
    /// <code>符号 本体 [説明書き]</code>
    /// </summary>
    public static string Term(double value, string? expression, string? label)
    {
        var sb = new StringBuilder();
        // Worked example: Term(-2.5, null, "slab [A]") has no expression, so Sign gives '-' and
        // Body gives "2.500", producing "-2.500[slab （A）]".
        sb.Append(Sign(value, expression)).Append(Body(value, expression));
        var comment = Label(label);
        if (comment.Length > 0) sb.Append(CommentOpen).Append(comment).Append(CommentClose);
        return sb.ToString();
    }

    /// <summary>
    /// 式 1 項の符号。式があるときは常に「+」、ないときは値が負なら「-」。
    /// </summary>
    public static char Sign(double value, string? expression)
        => expression is { Length: > 0 } ? '+' : value >= 0 ? '+' : '-';

    /// <summary>式 1 項の本体。式がないときは値の絶対値、式が + - を含むときは括弧でくくる。</summary>
    public static string Body(double value, string? expression)
    {
        // With no expression, the sign is carried separately by Sign, so only the magnitude is
        // written here.
        if (expression is not { Length: > 0 })
            return Number(Math.Abs(value));
        // Because Sign always writes '+' before an expression, wrapping keeps it as one unit:
        // "3-1" becomes "+(3-1)", while "2*3" stays "+2*3".
        if (expression.Contains('+') || expression.Contains('-'))
            return "(" + expression + ")";
        return expression;
    }

    /// <summary>
    /// 説明書きを [ ] で囲んで書く。説明書きが空なら空文字列。
    /// </summary>
    public static string Comment(string? text)
    {
        var label = Label(text);
        // Same normalization as Term, so an all-whitespace label yields "" rather than "[]".
        return label.Length == 0 ? "" : $"{CommentOpen}{label}{CommentClose}";
    }

    /// <summary>空でない行を改行でつなぐ</summary>
    public static string Join(IEnumerable<string> lines)
        => string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrEmpty(l)));
}
