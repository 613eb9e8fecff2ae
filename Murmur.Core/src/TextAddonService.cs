using Murmur.Abstractions;

namespace Murmur.Core;

/// <summary>
/// Runs the Polish and Translate transforms that the engine hands off: the chosen provider rewrites the
/// dictation, history keeps both texts, and the result is typed only while delivery is still allowed.
/// </summary>
public sealed class TextAddonService(
    AppSettings settings,
    IApiKeyStore keys,
    TranscriptStore store,
    ITextInjector injector,
    IEnumerable<ITextTransformProvider> providers)
{
    /// <summary>Fits the engine's transform parameter. Failures are recorded, then rethrown for the engine to show.</summary>
    public async Task TransformAsync(DictationResult result, TextTransformKind kind, Func<bool> canDeliver)
    {
        // Read once, so that a settings change mid-request cannot mix two configurations.
        var data = settings.Data;
        var style = data.StyleFor(kind);
        var record = result.ToRecord() with
        {
            TransformKind = kind,
            TransformModel = data.TextModel,
            TransformStyle = style,
            TargetLanguage = kind == TextTransformKind.Translate ? data.TranslationLanguage : null,
            TransformStatus = "Transforming",
        };
        store.Add(record, data.KeepHistory);
        string text;
        try
        {
            var provider = providers.FirstOrDefault(candidate => candidate.Id == data.TextProvider)
                ?? throw new InvalidOperationException($"Text provider '{data.TextProvider}' is not available.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(data.TextRequestTimeoutSeconds));
            // A missing key is left to the provider, whose message names it.
            var key = await keys.ReadAsync(provider.Id, timeout.Token).ConfigureAwait(false) ?? string.Empty;
            text = await provider.TransformAsync(key, data.TextModel, kind, style, result.Text,
                data.TranslationLanguage, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            store.Update(record with { TransformStatus = "Failed", TransformError = SafeError(ex) });
            throw;
        }
        store.Update(record with { TransformedText = text, TransformStatus = "Completed" });
        // Focus may have moved while the provider worked; the text then stays in history only.
        if (canDeliver() && !await injector.InjectAsync(text, CancellationToken.None).ConfigureAwait(false))
            throw new InvalidOperationException(DictationEngine.InsertFailedMessage);
    }

    /// <summary>
    /// The message shown for a failed transform. Provider messages are written for the user; anything else is
    /// named by its kind alone, so that no response body, URL or key reaches the screen.
    /// </summary>
    public static string SafeError(Exception exception) => exception switch
    {
        InvalidOperationException => exception.Message,
        OperationCanceledException or TimeoutException => "The text request timed out. Original kept; nothing pasted.",
        HttpRequestException => "The text provider could not be reached. Original kept; nothing pasted.",
        _ => $"The text request failed ({exception.GetType().Name}). Original kept; nothing pasted.",
    };
}
