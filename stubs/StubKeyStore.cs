// Stand-in for the operating system's credential store: keys come from the environment
// (provider "gemini" reads GEMINI_API_KEY), and writes and deletes last for the session.
using Murmur.Abstractions;

namespace Murmur.Stubs;

public sealed class StubKeyStore : IApiKeyStore
{
    private readonly Dictionary<string, string?> _written = [];

    public Task<string?> ReadAsync(string provider, CancellationToken cancellationToken)
    {
        lock (_written)
        {
            return Task.FromResult(_written.TryGetValue(provider, out var key)
                ? key
                : Environment.GetEnvironmentVariable(provider.ToUpperInvariant() + "_API_KEY"));
        }
    }

    public Task WriteAsync(string provider, string secret, CancellationToken cancellationToken)
    {
        lock (_written) _written[provider] = secret;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string provider, CancellationToken cancellationToken)
    {
        lock (_written) _written[provider] = null;
        return Task.CompletedTask;
    }
}
