using System.Text.Json;
using Murmur.Abstractions;

namespace Murmur.Core.Cursor;

/// <summary>
/// Resolves spoken Cursor skill and file names to <c>/slash</c> or <c>@path</c> tokens.
/// Pure in-memory index — safe to unit test without Cursor.
/// </summary>
public sealed class CursorSkillCatalog
{
    private Dictionary<string, string> _aliases = new(StringComparer.OrdinalIgnoreCase);
    private string[] _skillCues = [];
    private string[] _fileCues = [];

    /// <summary>Number of resolvable skill aliases (diagnostics for <c>--speech-diagnostics</c>).</summary>
    public int Count => _aliases.Count;

    /// <summary>Last load or diagnostic message, if any.</summary>
    public string? LastError { get; private set; }

    /// <summary>Merged skill cue tokens (defaults + file overrides), lower-cased.</summary>
    public IReadOnlyList<string> SkillCues => _skillCues;

    /// <summary>Merged file cue tokens (defaults + file overrides), lower-cased.</summary>
    public IReadOnlyList<string> FileCues => _fileCues;

    /// <summary>Reload from disk, scanning user-level and (optionally) workspace skill folders.</summary>
    public void Reload(string? aliasesPath, string? workspaceRoot)
    {
        // The index is built in a local dictionary and swapped in only at the end. If scanning
        // throws, the previous aliases and cues stay in place.
        var fresh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The alias file is applied before the folder scans. A folder whose folded name equals a
        // file alias key overwrites that alias.
        var file = LoadAliasesFile(fresh, aliasesPath, out var loadError);
        var user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor", "skills");
        ScanSkillFolder(fresh, user);
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            ScanSkillFolder(fresh, Path.Combine(workspaceRoot, ".cursor", "skills"));
        }

        _aliases = fresh;
        // Cues come only from the alias file. When the file is missing or fails to parse, both
        // lists become empty and only the parser's built-in cues apply.
        _skillCues = NormalizeCues(file?.SkillCues);
        _fileCues = NormalizeCues(file?.FileCues);
        LastError = loadError;
    }

    /// <summary>Register a spoken name → skill slug pair (hot-reload / tests).</summary>
    public void AddAlias(string spoken, string slug)
    {
        // This is copy-on-write: a caller still enumerating the old dictionary is never disturbed
        // by the insert.
        var next = new Dictionary<string, string>(_aliases, StringComparer.OrdinalIgnoreCase);
        var key = CursorNameNormalizer.Fold(spoken);
        // A name that folds to nothing, such as "...", is dropped. The copy is still swapped in.
        if (key.Length > 0)
        {
            next[key] = slug.TrimStart('/');
        }
        _aliases = next;
    }

    /// <summary>Exact alias (or compact) lookup — used before workspace heuristics.</summary>
    public string? ResolveSkillTokenExact(string spokenPhrase)
    {
        if (string.IsNullOrWhiteSpace(spokenPhrase)) return null;
        var key = CursorNameNormalizer.Fold(spokenPhrase);
        if (_aliases.TryGetValue(key, out var slug)) return "/" + slug.TrimStart('/');
        // Compact fallback: "lucro de hoje" matches a key folded from "lucrodehoje". The first hit
        // in dictionary enumeration order wins.
        var compact = CursorNameNormalizer.Compact(key);
        foreach (var kv in _aliases)
        {
            if (compact == CursorNameNormalizer.Compact(kv.Key)) return "/" + kv.Value.TrimStart('/');
        }
        return null;
    }

    /// <summary>
    /// Best <c>/slug</c> for a spoken phrase, or <c>null</c> when nothing matches or the match is ambiguous.
    /// </summary>
    public string? ResolveSkillToken(string spokenPhrase)
    {
        var match = ResolveSkill(spokenPhrase);
        return match.Status == CatalogMatchStatus.Resolved ? match.Token : null;
    }

    /// <summary>
    /// Resolve a spoken skill name with a readable status — <see cref="CatalogMatchStatus.Ambiguous"/> when
    /// the fuzzy substring tie-break finds more than one candidate.
    /// </summary>
    public CatalogMatch ResolveSkill(string spokenPhrase)
    {
        // Exact and compact-exact hits take priority over the substring search below.
        var exact = ResolveSkillTokenExact(spokenPhrase);
        if (exact is not null) return new CatalogMatch(CatalogMatchStatus.Resolved, exact);
        if (string.IsNullOrWhiteSpace(spokenPhrase)) return new CatalogMatch(CatalogMatchStatus.NoMatch);

        var folded = CursorNameNormalizer.Fold(spokenPhrase);
        var needle = CursorNameNormalizer.Compact(folded);
        var bestLen = 0;
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _aliases)
        {
            var hay = CursorNameNormalizer.Compact(kv.Key);
            // A key with no characters left would contain every needle, so it is skipped.
            if (hay.Length == 0) continue;
            if (needle == hay) return new CatalogMatch(CatalogMatchStatus.Resolved, "/" + kv.Value.TrimStart('/'));
            if (!hay.Contains(needle, StringComparison.Ordinal)) continue;
            // The hay always contains the needle here, so mlen is always needle.Length. Every
            // substring hit ties, and candidates ends up as every distinct slug whose key contains
            // the needle.
            var mlen = Math.Min(needle.Length, hay.Length);
            if (mlen > bestLen)
            {
                bestLen = mlen;
                candidates.Clear();
                candidates.Add(kv.Value);
            }
            else if (mlen == bestLen)
            {
                // Candidates hold slugs, not keys, so several keys for one slug count once. "luc"
                // hitting both "lucro" and "lucrodehoje" with different slugs is Ambiguous.
                candidates.Add(kv.Value);
            }
        }

        // Needles shorter than 3 characters never resolve fuzzily. An input that folds to empty
        // has bestLen 0 and lands here.
        if (bestLen < 3 || candidates.Count == 0) return new CatalogMatch(CatalogMatchStatus.NoMatch);
        return candidates.Count > 1
            ? new CatalogMatch(CatalogMatchStatus.Ambiguous)
            : new CatalogMatch(CatalogMatchStatus.Resolved, "/" + candidates.Single().TrimStart('/'));
    }

    private static CursorSkillsFile? LoadAliasesFile(Dictionary<string, string> aliases, string? path, out string? error)
    {
        error = null;
        // A missing path or file is not an error, so LastError stays null.
        if (path is null || !File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            var parsed = JsonSerializer.Deserialize(json, CursorSkillsJsonContext.Default.CursorSkillsFile);
            if (parsed?.Aliases is not null)
            {
                foreach (var kv in parsed.Aliases)
                    AddAlias(aliases, kv.Key, kv.Value);
            }
            return parsed;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            error = "Could not load Cursor aliases from " + path + ": " + ex.Message;
            return null;
        }
    }

    private static string[] NormalizeCues(IEnumerable<string>? cues) =>
        cues?.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? [];

    private static void ScanSkillFolder(Dictionary<string, string> aliases, string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var dir in Directory.EnumerateDirectories(folder))
        {
            var slug = Path.GetFileName(dir);
            if (string.IsNullOrEmpty(slug) || slug.Equals("skills-cursor", StringComparison.OrdinalIgnoreCase)) continue;
            // Only folders with SKILL.md count as skills.
            if (!File.Exists(Path.Combine(dir, "SKILL.md"))) continue;
            // For the slug "lucro-de-hoje" the folded key is "lucro de hoje".
            AddAlias(aliases, slug, slug);
            AddAlias(aliases, slug.Replace('-', ' '), slug);
        }
    }

    private static void AddAlias(Dictionary<string, string> aliases, string spoken, string slug)
    {
        var key = CursorNameNormalizer.Fold(spoken);
        // A later registration of the same folded key overwrites the earlier one. The workspace
        // folder is scanned last, so it wins over the user folder.
        if (key.Length > 0) aliases[key] = slug.TrimStart('/');
    }

    /// <summary>Per-user skill alias file path.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppIdentity.DataFolderName, "cursor-skills.json");
}
