using Murmur.Abstractions;

namespace Murmur.Core.Cursor;

/// <summary>Outcome of interpreting a dictated command for Cursor injection.</summary>
public readonly record struct CursorCommandResolution(
    CursorResolutionStatus Status,
    CursorCommandInjection? Injection = null,
    string? Message = null);

/// <summary>Result of matching a spoken name against a catalog (skills or workspace files).</summary>
public readonly record struct CatalogMatch(CatalogMatchStatus Status, string? Token = null);

/// <summary>
/// Turns corrected dictation (skill/file cue + name, or inline <c>/skill</c> / <c>@path</c>) into an injection.
/// Pure decision logic — sends nothing (see <see cref="ICursorCommandInjector"/>).
/// </summary>
public sealed class CursorCommandResolver
{
    private readonly CursorSkillCatalog _skills;
    private readonly WorkspaceFileIndex _files;

    /// <summary>Create a resolver over prebuilt catalogs.</summary>
    public CursorCommandResolver(CursorSkillCatalog skills, WorkspaceFileIndex files)
    {
        _skills = skills;
        _files = files;
    }

    /// <summary>Resolve one dictated utterance into an injection (see class doc for the recognized shapes).</summary>
    public CursorCommandResolution Resolve(string? correctedText)
    {
        if (string.IsNullOrWhiteSpace(correctedText)) return new CursorCommandResolution(CursorResolutionStatus.NotACommand);
        var trimmed = correctedText.Trim();

        // Text that already starts with '/' or '@' passes through. A lone "/" or "@" has no name
        // and is Unresolved.
        if (trimmed[0] is '/' or '@')
        {
            var (headToken, freeText) = CursorTokenSplitter.Split(trimmed);
            if (headToken.Length > 1) return new CursorCommandResolution(CursorResolutionStatus.Resolved, new CursorCommandInjection(headToken, freeText));
            return new CursorCommandResolution(CursorResolutionStatus.Unresolved, null, "Cursor command token is empty.");
        }

        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            // An inline token may sit anywhere. Earlier words become leading text and later words
            // become free text.
            if (words[i][0] is '/' or '@')
            {
                var head = CursorTokenSplitter.Split(words[i]).Token;
                if (head.Length > 1)
                {
                    return Resolved(head, words, i + 1, JoinLeading(words, i));
                }
            }
        }

        // Speech recognition can drop the leading slash on /luc (e.g. "luc na sprint") — accept inline skill aliases too.
        for (var start = 0; start < words.Length; start++)
        {
            // A cue is searched at every word position, and the first position that resolves wins.
            // For "abre o file readme", the leading text is "abre o". After the first word a cue
            // may be an ordinary word ("meet me at the office"), so there it counts only when the
            // name after it resolves.
            var (cueKind, afterCue) = CursorCueParser.ParseLeadingCue(
                string.Join(' ', words.AsSpan(start).ToArray()),
                _skills.SkillCues,
                _skills.FileCues);
            if (cueKind == CursorCueKind.None) continue;

            var leading = JoinLeading(words, start);
            if (string.IsNullOrWhiteSpace(afterCue))
            {
                if (start > 0) continue;
                // A bare file cue still injects an empty "@". A bare skill cue is an error.
                return cueKind == CursorCueKind.File
                    ? new CursorCommandResolution(CursorResolutionStatus.Resolved, new CursorCommandInjection("@", string.Empty, leading, false))
                    : new CursorCommandResolution(CursorResolutionStatus.Unresolved, null, "Say a skill name after the Cursor cue.");
            }

            var nameWords = afterCue.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A failed lookup after a leading cue is returned as is. After a later cue the next
            // position, then the inline-alias fallback below, is tried.
            var resolution = cueKind == CursorCueKind.Skill
                ? ResolveSkill(nameWords, leading)
                : ResolveFile(nameWords, leading);
            if (start == 0 || resolution.Status == CursorResolutionStatus.Resolved) return resolution;
        }

        return ResolveInlineSkillAlias(words);
    }

    private CursorCommandResolution ResolveInlineSkillAlias(string[] words)
    {
        // Prefer the longest span first so "lucro de hoje" beats the shorter "lucro" alias;
        // start later in the sentence so preamble words do not block an inline skill phrase.
        for (var start = 0; start < words.Length; start++)
        {
            // The outer loop is the start position, so an earlier start beats a longer span that
            // begins later.
            for (var len = words.Length - start; len >= 1; len--)
            {
                var span = string.Join(' ', words.AsSpan(start, len).ToArray());
                var resolved = _skills.ResolveSkillTokenExact(span);
                if (resolved is null) continue;
                var leading = JoinLeading(words, start);
                return Resolved(resolved, words, start + len, leading);
            }
        }

        return new CursorCommandResolution(CursorResolutionStatus.NotACommand);
    }

    private static string JoinLeading(string[] words, int count) =>
        count == 0 ? string.Empty : string.Join(' ', words.AsSpan(0, count).ToArray());

    private CursorCommandResolution ResolveSkill(string[] words, string leading = "")
    {
        // The longest prefix of name words is tried first, and leftover words become free text.
        // For "lucro de hoje agora", "lucro de hoje" resolves and "agora" is free text.
        for (var len = words.Length; len >= 1; len--)
        {
            var phrase = string.Join(' ', words.AsSpan(0, len).ToArray());
            var match = _skills.ResolveSkill(phrase);
            if (match.Status == CatalogMatchStatus.Resolved)
            {
                return Resolved(match.Token!, words, len, leading);
            }

            // Ambiguity stops the search, even if a shorter prefix would have matched uniquely.
            if (match.Status == CatalogMatchStatus.Ambiguous)
            {
                return new CursorCommandResolution(
                    CursorResolutionStatus.Ambiguous,
                    null,
                    $"Skill '{phrase}' matches more than one command.");
            }
        }
        return new CursorCommandResolution(CursorResolutionStatus.Unresolved, null, "No installed Cursor skill matches the spoken name.");
    }

    private CursorCommandResolution ResolveFile(string[] words, string leading = "")
    {
        for (var len = words.Length; len >= 1; len--)
        {
            var phrase = string.Join(' ', words.AsSpan(0, len).ToArray());
            var match = _files.ResolveFile(phrase);
            if (match.Status == CatalogMatchStatus.Resolved)
            {
                return Resolved(match.Token!, words, len, leading);
            }

            if (match.Status == CatalogMatchStatus.Ambiguous)
            {
                return new CursorCommandResolution(
                    CursorResolutionStatus.Ambiguous,
                    null,
                    $"File '{phrase}' matches more than one workspace file.");
            }
        }
        // The file index's last error is appended so the user sees why nothing matched.
        var why = _files.LastError is null ? string.Empty : " " + _files.LastError;
        return new CursorCommandResolution(CursorResolutionStatus.Unresolved, null, "No indexed workspace file matches the spoken name." + why);
    }

    private static CursorCommandResolution Resolved(string token, string[] words, int consumed, string leading = "")
    {
        var freetext = consumed < words.Length ? string.Join(' ', words.AsSpan(consumed).ToArray()) : string.Empty;
        return new CursorCommandResolution(
            CursorResolutionStatus.Resolved,
            new CursorCommandInjection(token, freetext, leading));
    }
}
