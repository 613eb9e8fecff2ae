using System.Text.Json;

namespace Murmur.Core;

/// <summary>
/// The checks and the bounded HTTP exchange that the text providers share. Every message is written for the
/// user, so none of them carries a key, a URL or a response body.
/// </summary>
internal static class TextProviderHttp
{
    public static void RequireKey(string displayName, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException($"Enter a {displayName} API key.");
    }

    public static void Validate(string displayName, string apiKey, string model, string text, string? targetLanguage)
    {
        RequireKey(displayName, apiKey);
        // The model id may go into a URL path, so only ASCII letters, digits, '-' and '.' are accepted.
        if (string.IsNullOrWhiteSpace(model) || model.Length > 100 ||
            model.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.'))
        {
            throw new InvalidOperationException($"Invalid {displayName} model identifier.");
        }
        if (string.IsNullOrWhiteSpace(text) || text.Length > 16_000)
            throw new InvalidOperationException("Use between 1 and 16000 characters per request.");
        if (targetLanguage is not null && (string.IsNullOrWhiteSpace(targetLanguage) || targetLanguage.Length > 60))
            throw new InvalidOperationException("Select a target language.");
    }

    public static async Task<JsonDocument> SendAsync(HttpClient client, HttpRequestMessage request,
        string displayName, CancellationToken cancellationToken)
    {
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"{displayName} HTTP {(int)response.StatusCode}. Check API key, model, billing and quota.");
        }
        // The body is buffered with a 256 KiB cap, so an oversized reply throws instead of being read without limit.
        await response.Content.LoadIntoBufferAsync(256 * 1024, cancellationToken).ConfigureAwait(false);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    public static string Checked(string displayName, string? text)
    {
        var result = text?.Trim();
        // 32,000 is twice the 16,000-character input cap.
        if (string.IsNullOrWhiteSpace(result) || result.Length > 32_000)
            throw new InvalidOperationException($"{displayName} returned empty or oversized text.");
        return result;
    }
}
