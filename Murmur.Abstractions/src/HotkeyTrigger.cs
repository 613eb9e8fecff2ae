namespace Murmur.Abstractions;

/// <summary>Which action a configured hotkey triggers.</summary>
public enum HotkeyTrigger
{
    /// <summary>
    /// This is the only action whose key HotkeyBindings always binds.
    /// </summary>
    Dictation,
    CursorCommand,
    Polish,
    Translate,
}
