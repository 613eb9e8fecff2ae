namespace Murmur.Abstractions;

/// <summary>
/// Pauses between synthetic input events so Cursor's slash-command picker can settle before keys target it.
/// </summary>
public readonly record struct CursorInjectionTiming(
    int PrefixDelayMilliseconds,
    int CharacterDelayMilliseconds,
    int PickerDelayMilliseconds);
