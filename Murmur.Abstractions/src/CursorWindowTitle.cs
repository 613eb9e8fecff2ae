/*
 * Pulls a workspace folder out of a Cursor window title, returning a full path only when that
 * folder exists on disk.
 */
namespace Murmur.Abstractions;

public static class CursorWindowTitle
{
    public static string? TryParseWorkspaceFolder(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }
        if (!title.Contains("Cursor", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Splits on em dashes, so "main.cs — repo — Cursor" gives segments whose second-to-last
        // entry, "repo", is the folder.
        string[] segments = title.Split('—', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length < 2)
        {
            return null;
        }
        string folder = segments[^2];
        if (folder.Length == 0)
        {
            return null;
        }
        if (Directory.Exists(folder))
        {
            return Path.GetFullPath(folder);
        }
        // A bare folder name that does not resolve from the current directory is retried under the
        // user's profile folder.
        string userShortName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder);
        if (!Directory.Exists(userShortName))
        {
            return null;
        }
        return Path.GetFullPath(userShortName);
    }
}
