/*
 * Sends dictated text to OpenAI chat completions and lists only models that look chat-capable.
 * Listing keeps ids that start with a known prefix and contain none of the excluded words, then
 * sorts them in descending ordinal order. A transform sends the shared instruction as the system
 * message and the dictation as the user message. It accepts only the first choice, and only when
 * that choice finished with "stop".
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Murmur.Core;

/// <summary>
/// OpenAI polish. Only chat-capable models are listed.
/// </summary>
public sealed class OpenAiTextTransformProvider : ITextTransformProvider
{
    /// <summary>
    /// An id must start with one of these prefixes, compared case-sensitively.
    /// </summary>
    private static readonly string[] ChatPrefixes = ["gpt-", "chatgpt-", "o1", "o3", "o4", "o5"];
    /// <summary>
    /// Excludes any id containing one of these substrings; for example "gpt-4o-audio-preview"
    /// passes the prefix test but is dropped for "audio".
    /// </summary>
    private static readonly string[] NotChat =
        ["audio", "realtime", "transcribe", "tts", "image", "embedding", "search", "instruct", "moderation", "codex", "deep-research"];
    private readonly HttpClient _client;

    public OpenAiTextTransformProvider(HttpClient client) => _client = client;

    public string Id => "openai";
    public string DisplayName => "OpenAI";

    public async Task<IReadOnlyList<string>> ListModelsAsync(
        string apiKey, CancellationToken cancellationToken)
    {
        TextProviderHttp.RequireKey(DisplayName, apiKey);
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.openai.com/v1/models");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var document = await TextProviderHttp
            .SendAsync(_client, request, DisplayName, cancellationToken).ConfigureAwait(false);
        // Null ids become "", which matches no prefix and is filtered out.
        return document.RootElement.GetProperty("data").EnumerateArray()
            .Select(item => item.GetProperty("id").GetString() ?? "")
            .Where(id => ChatPrefixes.Any(prefix => id.StartsWith(prefix, StringComparison.Ordinal))
                && !NotChat.Any(word => id.Contains(word, StringComparison.Ordinal)))
            .OrderDescending(StringComparer.Ordinal)
            .ToArray();
    }

    public async Task<string> TransformAsync(string apiKey, string model,
        TextTransformKind kind, TextTransformStyle style, string text,
        string? targetLanguage, CancellationToken cancellationToken)
    {
        TextProviderHttp.Validate(DisplayName, apiKey, model, text, targetLanguage);
        // 16000 is sent as MaxCompletionTokens.
        var request = new OpenAiRequest(model, 16000,
        [
            new ChatMessage("system",
                GeminiTextTransformProvider.Instruction(kind, style, targetLanguage)),
            new ChatMessage("user", text)
        ]);
        using var http = new HttpRequestMessage(
            HttpMethod.Post, "https://api.openai.com/v1/chat/completions");
        http.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        http.Content = JsonContent.Create(request, ProviderJsonContext.Default.OpenAiRequest);
        using var document = await TextProviderHttp
            .SendAsync(_client, http, DisplayName, cancellationToken).ConfigureAwait(false);
        // A missing or empty choices array means there is nothing to return.
        if (!document.RootElement.TryGetProperty("choices", out var choices)
            || choices.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("OpenAI returned no text.");
        }
        // Only the first choice is used; any others are ignored.
        var choice = choices[0];
        // Any finish_reason other than "stop", such as hitting the token cap, is treated as
        // incomplete, as is a missing message or content.
        if (!choice.TryGetProperty("finish_reason", out var finish) || finish.GetString() != "stop"
            || !choice.TryGetProperty("message", out var message)
            || !message.TryGetProperty("content", out var content))
        {
            throw new InvalidOperationException("OpenAI did not return a complete text response.");
        }
        // The content string goes through TextProviderHttp.Checked before being returned.
        return TextProviderHttp.Checked(DisplayName, content.GetString());
    }
}
