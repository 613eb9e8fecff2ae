using System.Text.Json.Serialization;

namespace Murmur.Core.Cursor;

/// <summary>
/// On-disk and UI-editable skill aliases (<c>cursor-skills.json</c>).
/// </summary>
public sealed record CursorSkillsFile
{
    /// <summary>Normalized spoken name → skill slug (the <c>&lt;name&gt;</c> in <c>/&lt;name&gt;</c>).</summary>
    [JsonPropertyName("aliases")]
    public Dictionary<string, string> Aliases { get; init; } = new();

    /// <summary>Leading cues that prefix a <c>/</c> skill command (merged with built-in defaults).</summary>
    [JsonPropertyName("skillCues")]
    public string[] SkillCues { get; init; } = [];

    /// <summary>Leading cues that prefix an <c>@</c> file command (merged with built-in defaults).</summary>
    [JsonPropertyName("fileCues")]
    public string[] FileCues { get; init; } = [];
}
