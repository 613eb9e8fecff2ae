namespace Murmur.Core;

/// <summary>A remote service that polishes or translates a finished dictation.</summary>
public interface ITextTransformProvider
{
    /// <summary>The settings' TextProvider value and the key store's provider name.</summary>
    string Id { get; }

    string DisplayName { get; }

    Task<IReadOnlyList<string>> ListModelsAsync(string apiKey, CancellationToken cancellationToken);

    Task<string> TransformAsync(string apiKey, string model, TextTransformKind kind,
        TextTransformStyle style, string text, string? targetLanguage, CancellationToken cancellationToken);
}
