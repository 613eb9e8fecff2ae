namespace Murmur.Abstractions;

/// <summary>
/// Mono 16 kHz float audio — the universal exchange format between capture, activation and transcription.
/// Fixing the rate here is what keeps every backend interchangeable.
/// </summary>
public readonly record struct AudioChunk(ReadOnlyMemory<float> Samples)
{
    public const int SampleRate = 16_000;

    /// <summary>
    /// 16,000 samples last one second, and 8,000 samples last 500 ms.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromSeconds((double)this.Samples.Length / AudioChunk.SampleRate);

    public float Rms()
    {
        ReadOnlySpan<float> span = this.Samples.Span;
        // An empty chunk reports 0 instead of dividing zero by zero into NaN.
        if (span.Length == 0)
        {
            return 0f;
        }

        double sum = 0;
        foreach (float sample in span)
        {
            // Squares are summed in double so that long buffers keep their precision.
            sum += (double)sample * sample;
        }
        return (float)Math.Sqrt(sum / span.Length);
    }
}
