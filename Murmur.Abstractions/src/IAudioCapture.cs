namespace Murmur.Abstractions;

/// <summary>Streams microphone audio as mono 16 kHz float chunks.</summary>
public interface IAudioCapture : IAsyncDisposable
{
    /// <summary>Name of the device being captured from, or null when the capture is the system default.</summary>
    string? DeviceName => null;

    /// <summary>
    /// This is separate from LooksLikeBlockedMicrophone, because a running capture can still
    /// deliver only silence.
    /// </summary>
    bool IsCapturing { get; }

    /// <summary>
    /// True when the capture is delivering sustained digital silence — the device is present but unreadable,
    /// almost always because Windows Privacy &amp; security → Microphone has the access switch for apps switched off.
    /// </summary>
    bool LooksLikeBlockedMicrophone { get; }

    /// <summary>
    /// Chunks are mono floats at AudioChunk.SampleRate, so Duration and Rms apply directly.
    /// </summary>
    IAsyncEnumerable<AudioChunk> CaptureAsync(CancellationToken cancellationToken);
}
