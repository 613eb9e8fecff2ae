/*
 * Sends dictated text to Anthropic's API for polishing and lists the models available to the key.
 * Listing pages through the models endpoint by passing the previous page's last_id as a cursor,
 * for at most 20 pages. A transform posts the user text with an instruction built by
 * GeminiTextTransformProvider.Instruction and accepts the reply only when stop_reason is end_turn.
 * Both calls get their key headers from Request and go through TextProviderHttp.SendAsync.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Murmur.Core;

/// <summary>
/// Anthropic text polish. The user may select any listed model, including the
/// versioned IDs Anthropic returns.
/// </summary>
public sealed class ClaudeTextTransformProvider : ITextTransformProvider
{
    /// <summary>
    /// Supplied by the caller and never disposed here.
    /// </summary>
    private readonly HttpClient _client;

    public ClaudeTextTransformProvider(HttpClient client) => _client = client;

    public string Id => "claude";
    public string DisplayName => "Claude (Anthropic)";

    public async Task<IReadOnlyList<string>> ListModelsAsync(
        string apiKey, CancellationToken cancellationToken)
    {
        TextProviderHttp.RequireKey(DisplayName, apiKey);
        var models = new List<string>();
        string? after = null;
        // Hard cap of 20 pages; at limit=1000 this is at most 20000 ids.
        for (var pages = 0; pages < 20; pages++)
        {
            // The first page has no cursor; later pages pass the escaped last_id of the page
            // before.
            var cursor = after is null ? "" : "&after_id=" + Uri.EscapeDataString(after);
            using var request = Request(HttpMethod.Get,
                "https://api.anthropic.com/v1/models?limit=1000" + cursor, apiKey);
            using var document = await TextProviderHttp
                .SendAsync(_client, request, DisplayName, cancellationToken).ConfigureAwait(false);
            models.AddRange(document.RootElement.GetProperty("data")
                .EnumerateArray().Select(item => item.GetProperty("id").GetString() ?? ""));
            // A missing has_more is treated as false, so listing stops after that page.
            var more = document.RootElement.TryGetProperty("has_more", out var hasMoreElement)
                && hasMoreElement.GetBoolean();
            after = document.RootElement.TryGetProperty("last_id", out var last)
                ? last.GetString() : null;
            // Stop when no more pages are reported or no cursor came back.
            if (!more || after is null) break;
        }
        return models;
    }

    public async Task<string> TransformAsync(string apiKey, string model,
        TextTransformKind kind, TextTransformStyle style, string text,
        string? targetLanguage, CancellationToken cancellationToken)
    {
        TextProviderHttp.Validate(DisplayName, apiKey, model, text, targetLanguage);
        // 16000 is the max token count; the instruction goes in the System field and the dictation
        // is the single user message.
        var request = new ClaudeRequest(model, 16000,
            GeminiTextTransformProvider.Instruction(kind, style, targetLanguage),
            [new ChatMessage("user", text)]);
        using var http = Request(HttpMethod.Post, "https://api.anthropic.com/v1/messages", apiKey);
        http.Content = JsonContent.Create(request, ProviderJsonContext.Default.ClaudeRequest);
        using var document = await TextProviderHttp
            .SendAsync(_client, http, DisplayName, cancellationToken).ConfigureAwait(false);
        var stop = document.RootElement.TryGetProperty("stop_reason", out var reason)
            ? reason.GetString() : null;
        // A refusal gets its own message so the caller knows the original text is kept.
        if (stop == "refusal")
            throw new InvalidOperationException("Claude declined this text. Original retained.");
        // Any other stop reason, such as reaching the 16000-token cap, counts as incomplete even
        // if content exists.
        if (stop != "end_turn" || !document.RootElement.TryGetProperty("content", out var content))
            throw new InvalidOperationException("Claude did not return a complete text response.");
        // Joins only blocks whose type is "text", in order, skipping any other block types.
        return TextProviderHttp.Checked(DisplayName, string.Concat(content.EnumerateArray()
            .Where(block => block.TryGetProperty("type", out var type) && type.GetString() == "text")
            .Select(block => block.GetProperty("text").GetString())));
    }

    /// <summary>
    /// Anthropic takes the key in an x-api-key header, not a Bearer Authorization header.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, string url, string apiKey) =>
        new(method, url)
        {
            Headers = { { "x-api-key", apiKey }, { "anthropic-version", "2023-06-01" } }
        };
}
