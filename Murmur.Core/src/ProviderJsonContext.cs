using System.Text.Json.Serialization;

namespace Murmur.Core;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for the provider request
/// bodies. Replaces the reflection-based default serializer used internally by
/// <c>PostJsonAsync&lt;T&gt;</c>. Under NativeAOT there is no JIT to fall back on,
/// so a request body the source generator has no metadata for fails at runtime
/// in the AOT'd binary even though it works in the JIT'd build. Uses
/// <c>SnakeCaseLower</c> property naming, since the providers require
/// <c>max_tokens</c> / <c>max_completion_tokens</c> wire-side.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(ClaudeRequest))]
[JsonSerializable(typeof(OpenAiRequest))]
[JsonSerializable(typeof(GeminiRequest))]
internal sealed partial class ProviderJsonContext : JsonSerializerContext
{
}
