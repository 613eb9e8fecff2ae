using System.Text;

namespace Murmur.Core.Cursor;

/// <summary>
/// Folds spoken Cursor names for matching: lowercase, punctuation to spaces, collapse whitespace.
/// </summary>
public static class CursorNameNormalizer
{
    /// <summary>Lowercase, treat <c>-_/\\</c> and other punctuation like spaces, drop control characters, map number words to digits — deterministic for tests.</summary>
    public static string Fold(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        // Invariant lowering keeps keys identical regardless of the current culture.
        var lowered = input.Trim().ToLowerInvariant();
        var sb = new StringBuilder(lowered.Length);
        foreach (var ch in lowered)
        {
            if (ch is '-' or '_' or '/' or '\\')
            {
                sb.Append(' ');
                continue;
            }
            // Symbols such as '+' or '$' are not punctuation and are kept as-is.
            if (char.IsPunctuation(ch))
            {
                sb.Append(' ');
                continue;
            }
            // Control characters are dropped without a space, so an inner tab joins words: "a\tb"
            // becomes "ab".
            if (char.IsControl(ch)) continue;
            sb.Append(ch);
        }

        var tokens = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokens.Length; i++)
        {
            // Only whole tokens map: "sprint dois" becomes "sprint 2", but "doismil" is unchanged.
            // Both speech and keys are folded, so a "sprint-2" folder matches "sprint dois".
            if (NumberWords.TryGetValue(tokens[i], out var digit))
            {
                tokens[i] = digit;
            }
        }

        return string.Join(' ', tokens);
    }

    /// <summary>Remove spaces for compact comparison (<c>lucro de hoje</c> == <c>lucrodehoje</c>).</summary>
    public static string Compact(string folded) => folded.Replace(" ", string.Empty, StringComparison.Ordinal);

    private static readonly Dictionary<string, string> NumberWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["um"] = "1",
        ["uma"] = "1",
        ["one"] = "1",
        ["dois"] = "2",
        ["duas"] = "2",
        ["two"] = "2",
        ["tres"] = "3",
        ["três"] = "3",
        ["three"] = "3",
    };
}
