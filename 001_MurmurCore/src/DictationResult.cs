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
    IReadOnlyList<AppliedCorrection> Corrections);
