using System.Text.RegularExpressions;

namespace Murmur.Dictionary;

/// <summary>The corrected text and each replacement made in it.</summary>
public sealed record DictionaryCorrection(string Text, IReadOnlyList<AppliedCorrection> Applied);

/// <summary>
/// Writes the user's terms where the speech model heard something else: whole-word, case-insensitive matches
/// of each sounds-like phrase, and of the term itself in another casing, become the term.
/// </summary>
public sealed class DictionaryCorrector
{
    private readonly Dictionary<string, string> _terms = new(StringComparer.OrdinalIgnoreCase);
    private readonly Regex? _pattern;

    public DictionaryCorrector(IReadOnlyList<DictionaryEntry> entries)
    {
        foreach (var entry in entries)
        {
            _terms.TryAdd(entry.Term, entry.Term);
            foreach (var phrase in entry.SoundsLike) _terms.TryAdd(phrase, entry.Term);
        }
        // One pass with the longest phrases first: a longer phrase wins over a shorter one inside it, and a
        // term just written is never matched again.
        var phrases = _terms.Keys.Where(phrase => phrase.Trim().Length > 0)
            .OrderByDescending(phrase => phrase.Length).Select(Regex.Escape).ToArray();
        if (phrases.Length > 0)
            _pattern = new Regex(@"(?<!\w)(?:" + string.Join('|', phrases) + @")(?!\w)", RegexOptions.IgnoreCase);
    }

    /// <summary>The distinct terms, which the transcriber takes as vocabulary to bias its decode.</summary>
    public static IReadOnlyList<string> BiasPhrases(IReadOnlyList<DictionaryEntry> entries) =>
        entries.Select(entry => entry.Term).Where(term => !string.IsNullOrWhiteSpace(term))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public DictionaryCorrection Apply(string text)
    {
        if (_pattern is null) return new DictionaryCorrection(text, []);
        var applied = new List<AppliedCorrection>();
        var corrected = _pattern.Replace(text, match =>
        {
            var term = _terms[match.Value];
            if (match.Value != term) applied.Add(new AppliedCorrection(match.Value, term));
            return term;
        });
        return new DictionaryCorrection(corrected, applied);
    }
}
