namespace Murmur.Core;

/// <summary>Runs the Cursor command-line agent, so that the provider can be tested without it.</summary>
public interface ICursorCliRunner
{
    Task<CursorCliResult> RunAsync(IReadOnlyList<string> arguments, string apiKey, CancellationToken cancellationToken);
}
