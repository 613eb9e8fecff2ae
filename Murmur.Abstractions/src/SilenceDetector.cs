namespace Murmur.Abstractions;

/// <summary>
/// Watches the microphone signal for a blocked read — repeated buffers of pure digital silence.
/// Windows copies that silence <i>through</i> the WASAPI callback, so a sustained run of exactly-zero
/// buffers means the device is present but unreadable; a single zero buffer, or a low but real signal, never does.
/// </summary>
public sealed class SilenceDetector
{
    /// <summary>
    /// This is 1.5 s: 16,000 × 3 / 2 = 24,000 samples. Multiplying first keeps the half second.
    /// </summary>
    private const int MinimumSilentSamples = AudioChunk.SampleRate * 3 / 2;

    private int _silentSamples;
    private bool _heardSignal;

    /// <summary>
    /// A single nonzero sample latches this to false until Reset.
    /// </summary>
    public bool IsBlocked => !_heardSignal && this._silentSamples > MinimumSilentSamples;

    public void Reset()
    {
        this._silentSamples = 0;
        this._heardSignal = false;
    }

    public void Observe(ReadOnlySpan<float> samples)
    {
        foreach (float sample in samples)
        {
            // The exact zero test means low but real noise still counts as signal.
            if (sample != 0f)
            {
                this._heardSignal = true;
                return;
            }
        }
        this._silentSamples += samples.Length;
    }
}
