using Murmur.Dictionary;

namespace Murmur.Core;

/// <summary>
/// One completed dictation — what the console and the transcript window show.
/// </summary>
public sealed record DictationResult(
    DateTimeOffset At,
    TimeSpan AudioDuration,
    TimeSpan ProcessingTime,
    string Text,
    IReadOnlyList<AppliedCorrection> Corrections)
{
    /// <summary>The history record of this dictation, before any transform.</summary>
    public TranscriptRecord ToRecord() => new()
    {
        At = At,
        AudioSeconds = AudioDuration.TotalSeconds,
        ProcessingSeconds = ProcessingTime.TotalSeconds,
        Text = Text,
        Corrections = Corrections,
    };
}
