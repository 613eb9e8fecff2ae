namespace Murmur.Core.Cursor;

/// <summary>
/// Resolves spoken file names to <c>@path</c> tokens relative to the workspace root, matching the way
/// <see cref="CursorSkillCatalog.ResolveSkill"/> matches skill names.
/// </summary>
public sealed class WorkspaceFileIndex
{
    // Build output and package folders hold no file a user means to mention.
    private static readonly string[] SkippedFolders = ["bin", "obj", "node_modules"];
    private IReadOnlyList<string> _paths = [];

    /// <summary>Why nothing can match, when the workspace is not set or cannot be read; null otherwise.</summary>
    public string? LastError { get; private set; }

    public void Reload(string? workspaceRoot)
    {
        var paths = new List<string>();
        string? error = null;
        if (string.IsNullOrWhiteSpace(workspaceRoot))
            error = "No Cursor workspace folder is known.";
        else if (!Directory.Exists(workspaceRoot))
            error = "The workspace folder " + workspaceRoot + " does not exist.";
        else
        {
            try { Scan(workspaceRoot, workspaceRoot, paths); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                error = "The workspace folder " + workspaceRoot + " could not be read: " + ex.Message;
            }
        }
        _paths = paths;
        LastError = error;
    }

    public CatalogMatch ResolveFile(string spokenPhrase)
    {
        var needle = CursorNameNormalizer.Compact(CursorNameNormalizer.Fold(spokenPhrase));
        if (needle.Length == 0) return new CatalogMatch(CatalogMatchStatus.NoMatch);
        var exact = new List<string>();
        var partial = new List<string>();
        foreach (var path in _paths)
        {
            var name = Path.GetFileName(path);
            var full = CursorNameNormalizer.Compact(CursorNameNormalizer.Fold(name));
            var stem = CursorNameNormalizer.Compact(CursorNameNormalizer.Fold(Path.GetFileNameWithoutExtension(name)));
            if (needle == full || needle == stem) exact.Add(path);
            else if (needle.Length >= 3 && full.Contains(needle, StringComparison.Ordinal)) partial.Add(path);
        }
        // Exact hits win over substring hits, as in the skill catalog.
        var candidates = exact.Count > 0 ? exact : partial;
        return candidates.Count switch
        {
            0 => new CatalogMatch(CatalogMatchStatus.NoMatch),
            1 => new CatalogMatch(CatalogMatchStatus.Resolved, "@" + candidates[0]),
            _ => new CatalogMatch(CatalogMatchStatus.Ambiguous),
        };
    }

    private static void Scan(string root, string folder, List<string> paths)
    {
        foreach (var file in Directory.EnumerateFiles(folder))
            paths.Add(Path.GetRelativePath(root, file).Replace('\\', '/'));
        foreach (var child in Directory.EnumerateDirectories(folder))
        {
            var name = Path.GetFileName(child);
            if (name.StartsWith('.') || SkippedFolders.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            Scan(root, child, paths);
        }
    }
}
