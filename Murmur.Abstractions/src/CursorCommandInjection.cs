namespace Murmur.Abstractions;

/// <summary>
/// A cursor command's recognized arguments, typed into the ACTIVE Cursor composer. <paramref name="Token"/>
/// is the command and <paramref name="Remainder"/> its arguments; together they form what lands in the chat box.
/// </summary>
public readonly record struct CursorCommandInjection(
    string Token,
    string Remainder,
    string LeadingText = "",
    bool ConfirmSelection = true);
