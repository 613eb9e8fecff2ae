using System.Text.Json.Serialization;
using System.Text.Json;

namespace Murmur.Core;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(SettingsData))]  // covers all nested types too – no other registrations needed
public sealed partial class SettingsJsonContext : JsonSerializerContext
{
}
