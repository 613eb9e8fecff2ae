namespace Murmur.Abstractions;

/// <summary>
/// Secrets are keyed by provider name.
/// </summary>
public interface IApiKeyStore
{
    /// <summary>Returns the stored API key for a provider, or null when the user has saved none.</summary>
    Task<string?> ReadAsync(string provider, CancellationToken cancellationToken);

    /// <summary>
    /// After DeleteAsync, ReadAsync treats the provider as having no saved key and returns null.
    /// </summary>
    Task WriteAsync(string provider, string secret, CancellationToken cancellationToken);

    Task DeleteAsync(string provider, CancellationToken cancellationToken);
}
