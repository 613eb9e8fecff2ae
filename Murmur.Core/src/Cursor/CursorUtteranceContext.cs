using Murmur.Abstractions;

namespace Murmur.Core.Cursor;

/// <summary>
/// Bundles the per-utterance settings and services.
/// </summary>
public sealed record CursorUtteranceContext(
    bool Enabled,
    int PickerDelayMs,
    bool WarnIfNotFocused,
    CursorCommandResolver Resolver,
    ICursorCommandInjector Injector,
    IFocusDetector Focus,
    int PrefixDelayMs = MurmurDefaults.PrefixDelayMs,
    int CharacterDelayMs = MurmurDefaults.CharacterDelayMs);
