using Murmur.Abstractions;

namespace Murmur.Core;

/// <summary>
/// One-time migration of user data from the legacy Murmur location to the current
/// DORVERENDictate location. Models, settings and the learning data (<c>transcripts.jsonl</c>,
/// <c>cursor-skills.json</c>) live in <c>%LOCALAPPDATA%</c>. Runs once, before
/// anything else touches user data, and never overwrites existing data.
/// </summary>
public static class DataMigration
{
    // Entries under %LOCALAPPDATA%\DORVERENDictate\ that are user data (models + learning
    // data). Logs, updates and caches are per-install artefacts and not migrated.
    private static readonly string[] UserData =
        ["models", "settings.json", "dictionary.txt", "transcripts.jsonl", "cursor-skills.json"];

    public static IReadOnlyList<string> Run() =>
        Run(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    public static IReadOnlyList<string> Run(string localAppData)
    {
        var newRoot = Path.Combine(localAppData, AppIdentity.DataFolderName);
        var oldRoot = Path.Combine(localAppData, AppIdentity.LegacyDataFolderName);

        var migrated = new List<string>();
        foreach (var item in UserData)
        {
            var oldPath = Path.Combine(oldRoot, item);
            var newPath = Path.Combine(newRoot, item);

            if (!Path.Exists(oldPath))
                continue;
            // An empty directory at the new path counts as “no data”. The target
            // must not be replaced by the old data — ever.
            if (Path.Exists(newPath) && !IsEmptyDirectory(newPath))
                continue;

            try
            {
                // The move targets need their parent folder; this does nothing when the data
                // folder already exists.
                Directory.CreateDirectory(newRoot);
                // Directory.Move and File.Move fail when the target exists, so the empty directory
                // let through above is removed first; the non-recursive delete would throw rather
                // than remove contents.
                if (Directory.Exists(newPath))
                    Directory.Delete(newPath);
                if (Directory.Exists(oldPath))
                    Directory.Move(oldPath, newPath);
                else
                    File.Move(oldPath, newPath);
                // Only entries actually moved are listed; a failed move leaves the old entry in
                // place, so the next run tries it again.
                migrated.Add(item);
            }
            catch (IOException)
            {
                // A copy would leave the old data behind and migrate again on the
                // next start, so never guess.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return migrated;
    }

    private static bool IsEmptyDirectory(string path) =>
        Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any();
}
