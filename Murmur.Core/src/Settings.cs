/*
 * Keeps the user's settings as an immutable record with defaults and stores it as JSON at one
 * path. AppSettings loads the file when it is built and falls back to a default record if the file
 * is missing, malformed or unreadable. Stored values are laid over a serialized default record, so
 * keys absent from the file keep their defaults. Update swaps the in-memory record, writes the
 * file, then raises Changed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Murmur.Core;

public sealed record SettingsData
{
    public int PushToTalkKey { get; init; } = MurmurDefaults.PushToTalkKey;
    public string ModelDirectory { get; init; } = string.Empty;
    public bool InjectText { get; init; } = true;
    public bool KeepHistory { get; init; } = true;
    public bool CursorAddonEnabled { get; init; }
    public int CursorCommandKey { get; init; } = MurmurDefaults.CommandKey;
    public string CursorWorkspacePath { get; init; } = string.Empty;
    public int CursorPickerDelayMs { get; init; } = MurmurDefaults.PickerDelayMs;
    public int CursorPrefixDelayMs { get; init; } = MurmurDefaults.PrefixDelayMs;
    public int CursorCharacterDelayMs { get; init; } = MurmurDefaults.CharacterDelayMs;
    public bool CursorWarnIfNotFocused { get; init; } = true;
    public bool PolishEnabled { get; init; }
    public bool TranslateEnabled { get; init; }
    public TextTransformStyle PolishStyle { get; init; } = TextTransformStyle.Preset;
    public TextTransformStyle TranslateStyle { get; init; } = TextTransformStyle.Preset;

    /// <summary>
    /// Any kind other than Polish gets TranslateStyle.
    /// </summary>
    public TextTransformStyle StyleFor(TextTransformKind kind) =>
        kind == TextTransformKind.Polish ? PolishStyle : TranslateStyle;

    public int PolishKey { get; init; } = MurmurDefaults.PolishKey;
    public int TranslateKey { get; init; } = MurmurDefaults.TranslateKey;
    public string TextProvider { get; init; } = MurmurDefaults.TextProvider;
    public string TextModel { get; init; } = MurmurDefaults.TextModel;
    public string TranslationLanguage { get; init; } = MurmurDefaults.TranslationLanguage;
    public int TextRequestTimeoutSeconds { get; init; } = MurmurDefaults.TextRequestTimeoutSeconds;
    public bool TextKeyStored { get; init; }
}

public sealed class AppSettings
{
    private readonly string _path;

    public AppSettings(string path)
    {
        _path = path;
        Data = Load(path);
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DORVERENDictate",
        "settings.json");

    public SettingsData Data { get; private set; }
    public event EventHandler? Changed;

    public void Update(SettingsData data)
    {
        // Data is set before the write, so if the write throws, the new record is already in
        // memory and Changed is not raised.
        Data = data;
        // File.WriteAllText fails when the folder is missing, so the folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(data, SettingsJsonContext.Default.SettingsData));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static SettingsData Load(string path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which also yields the
            // default record.
            return File.Exists(path)
                ? JsonSerializer.Deserialize(WithDefaults(File.ReadAllText(path)), SettingsJsonContext.Default.SettingsData)
                    ?? new SettingsData()
                : new SettingsData();
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException
        )
        {
            return new SettingsData();
        }
    }

    /// <summary>
    /// The source generator sets every init-only property when it builds the record, so a property absent
    /// from the file would come back as 0 or false: the file is laid over the defaults first.
    /// </summary>
    private static string WithDefaults(string json)
    {
        // Invalid JSON makes Parse throw JsonException, which Load catches; a non-object top
        // level, such as an array, is returned as-is.
        if (JsonNode.Parse(json) is not JsonObject file) return json;
        var merged = JsonSerializer.SerializeToNode(new SettingsData(), SettingsJsonContext.Default.SettingsData)!.AsObject();
        // A node can have only one parent, so each value is cloned before it joins merged. For a
        // file of {"InjectText":false}, merged keeps every default and only InjectText becomes
        // false.
        foreach (var (name, value) in file) merged[name] = value?.DeepClone();
        return merged.ToJsonString();
    }
}
