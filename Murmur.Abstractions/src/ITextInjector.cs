namespace Murmur.Abstractions;

/// <summary>
/// Types into the focused window. See ITextDeliveryGuard for when delivery is abandoned.
/// </summary>
public interface ITextInjector
{
    /// <summary>Types text into the focused window. Returns false when a guard found no valid target and stood down.</summary>
    ValueTask<bool> InjectAsync(string text, CancellationToken cancellationToken);
}
