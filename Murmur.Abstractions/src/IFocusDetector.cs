namespace Murmur.Abstractions;

/// <summary>
/// Queries about the frontmost window. The workspace lookup depends on the format of Cursor's
/// window title.
/// </summary>
public interface IFocusDetector
{
    /// <summary>True when the foreground window belongs to Cursor's process.</summary>
    bool IsCursorFocused();

    /// <summary>Process name of the foreground window's app (e.g. "Notepad", "cursor", "zed"), or null if unavailable.</summary>
    string? ForegroundProcessName();

    /// <summary>
    /// Absolute workspace folder from the foreground window title when the window belongs to Cursor.
    /// Returns null when Cursor is not focused or the title does not encode a usable folder path.
    /// </summary>
    string? TryParseWorkspaceFromTitle();
}
