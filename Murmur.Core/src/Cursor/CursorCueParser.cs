namespace Murmur.Core.Cursor;

/// <summary>Pure parser for the Cursor skill / file command cues.</summary>
public static class CursorCueParser
{
    private static readonly string[] SkillCues = ["barra", "slash", "skill", "comando"];

    // Common mis-hearings of "arroba"; multi-word cues are tried longest-first for prefix match.
    // Speech recognition often drops the leading "a" ("Rouba Cadenote"); keep "ar rouba" too.
    private static readonly string[] FileCues =
        ["a rouba", "a roba", "arroba", "aroba", "ar rouba", "rouba", "harroba", "at", "ficheiro", "file", "documento"];

    /// <summary>
    /// Detects a Cursor cue at the very beginning of the (corrected) text and returns the remainder.
    /// Only the leading position matters — the cue must be the first word so an ordinary sentence is
    /// never mistaken for a command. Multi-word cues are tried before single words so <c>a rouba</c>
    /// wins over the two-token prefix <c>a</c> plus <c>rouba</c>.
    /// </summary>
    public static (CursorCueKind Kind, string Remainder) ParseLeadingCue(string? text) =>
        ParseLeadingCue(text, null, null);

    /// <summary>Same as <see cref="ParseLeadingCue(string?)"/> but honors extra cues from <c>cursor-skills.json</c>.</summary>
    public static (CursorCueKind Kind, string Remainder) ParseLeadingCue(
        string? text,
        IEnumerable<string>? additionalSkillCues,
        IEnumerable<string>? additionalFileCues)
    {
        var trimmed = text!.Trim();
        if (trimmed.Length == 0) return (CursorCueKind.None, string.Empty);

        var skillCues = MergeCues(SkillCues, additionalSkillCues);
        var fileCues = MergeCues(FileCues, additionalFileCues);

        // Multi-word file cues are tried before multi-word skill cues. Within each kind, longer
        // cues come first.
        var multi = TryMatchMultiWordCue(trimmed, fileCues, CursorCueKind.File)
                    ?? TryMatchMultiWordCue(trimmed, skillCues, CursorCueKind.Skill);
        if (multi is { } match) return match;

        var space = trimmed.IndexOf(' ');
        // Only the first space splits the cue from the rest. Extra spaces before the name are
        // trimmed.
        var first = space < 0 ? trimmed : trimmed[..space];
        var rest = space < 0 ? string.Empty : trimmed[(space + 1)..].TrimStart();

        // Skill cues are checked before file cues, so a word present in both lists counts as a
        // skill cue.
        if (MatchesCue(first, skillCues)) return (CursorCueKind.Skill, rest);
        if (MatchesCue(first, fileCues)) return (CursorCueKind.File, rest);
        // With no cue, the trimmed text is returned unchanged as the remainder.
        return (CursorCueKind.None, trimmed);
    }

    private static string[] MergeCues(string[] defaults, IEnumerable<string>? additional)
    {
        if (additional is null) return defaults;
        return defaults.Concat(additional)
            .Where(cue => !string.IsNullOrWhiteSpace(cue))
            .Select(cue => cue.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static (CursorCueKind Kind, string Remainder)? TryMatchMultiWordCue(string trimmed, string[] cues, CursorCueKind kind)
    {
        foreach (var cue in cues
                     .Where(c => c.Contains(' '))
                     .OrderByDescending(c => c.Length))
        {
            if (!trimmed.StartsWith(cue, StringComparison.OrdinalIgnoreCase)) continue;
            // The cue must end at a word boundary: "a roubada x" does not match "a rouba".
            if (trimmed.Length > cue.Length && trimmed[cue.Length] != ' ') continue;

            var rest = trimmed.Length == cue.Length
                ? string.Empty
                : trimmed[(cue.Length + 1)..].TrimStart();
            return (kind, rest);
        }

        return null;
    }

    private static bool MatchesCue(string word, string[] cues)
    {
        foreach (var cue in cues)
        {
            if (string.Equals(word, cue, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
