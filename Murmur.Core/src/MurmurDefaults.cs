namespace Murmur.Core;

/// <summary>
/// Defaults for a fresh settings file. Keys are Windows virtual-key codes, distinct from each other
/// so that no action shadows another.
/// </summary>
public static class MurmurDefaults
{
    /// <summary>Right Ctrl, the key the engine's own messages tell the user to hold.</summary>
    public const int PushToTalkKey = 0xA3;
    public const int CommandKey = 0x76; // F7
    public const int PolishKey = 0x77; // F8
    public const int TranslateKey = 0x78; // F9
    public const int PrefixDelayMs = 250;
    public const int CharacterDelayMs = 15;
    public const int PickerDelayMs = 150;
    public const string TextProvider = "gemini";
    public const string TextModel = "gemini-2.5-flash";
    public const string TranslationLanguage = "English";
    public const int TextRequestTimeoutSeconds = 30;
}
