using System.Text.Json.Serialization;

namespace Murmur.Core.Cursor;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(CursorSkillsFile))]
internal sealed partial class CursorSkillsJsonContext : JsonSerializerContext
{
}
