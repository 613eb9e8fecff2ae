namespace Murmur.Abstractions;

/// <summary>
/// Records the active window at the start of an utterance. Delivery re-checks it afterward and abandons the
/// paste when focus has moved — the user switching windows mid-transcription ends the utterance.
/// </summary>
public interface ITextDeliveryGuard
{
    /// <summary>Captures the current target and returns a predicate that holds while it stays frontmost.</summary>
    Func<bool> CaptureTarget();
}
