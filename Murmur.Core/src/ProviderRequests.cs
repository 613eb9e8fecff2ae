/*
 * Request payload records for the Claude and OpenAI providers, serialized through
 * ProviderJsonContext.
 */
namespace Murmur.Core;

internal sealed record ChatMessage(string Role, string Content);

internal sealed record ClaudeRequest(string Model, int MaxTokens, string? System, ChatMessage[] Messages);

internal sealed record OpenAiRequest(
    string Model, int MaxCompletionTokens, ChatMessage[] Messages);
