// Stand-in for the microphone and the speech model: this machine has neither, so the microphone
// "hears" the words it is given as quiet audio of a matching length, and the speech model returns
// those words.
using System.Runtime.CompilerServices;
using Murmur.Abstractions;

namespace Murmur.Stubs;

public sealed class StubMicrophone : IAudioCapture
{
    // About a third of a second a word, so that long dictations reach the 30 s segmenting.
    private const int SamplesPerWord = AudioChunk.SampleRate / 3;
    private readonly SilenceDetector _silence = new();
    private string _words = string.Empty;

    public bool IsCapturing { get; private set; }
    public bool LooksLikeBlockedMicrophone => _silence.IsBlocked;

    /// <summary>The words the next utterance carries; none gives two seconds of digital silence.</summary>
    public void Hear(string words) => _words = words.Trim();

    /// <summary>The words of the last utterance, handed over once.</summary>
    public string TakeWords() => Interlocked.Exchange(ref _words, string.Empty);

    public async IAsyncEnumerable<AudioChunk> CaptureAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        _silence.Reset();
        var wordCount = _words.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        var samples = new float[wordCount == 0 ? AudioChunk.SampleRate * 2 : wordCount * SamplesPerWord];
        for (var i = 0; i < samples.Length && wordCount > 0; i++) samples[i] = i % 2 == 0 ? 0.02f : -0.02f;
        _silence.Observe(samples);
        IsCapturing = true;
        try
        {
            yield return new AudioChunk(samples);
            // Like a live microphone, the capture stays open until the engine cancels it.
            await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
        }
        finally { IsCapturing = false; }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public sealed class StubTranscriber(StubMicrophone microphone) : ITranscriber
{
    public bool IsReady => true;

    public ValueTask<bool> LoadAsync(CancellationToken cancellationToken) => ValueTask.FromResult(true);

    public ValueTask<string> TranscribeAsync(ReadOnlyMemory<float> samples, IReadOnlyList<string> biasPhrases,
        CancellationToken cancellationToken) => ValueTask.FromResult(microphone.TakeWords());

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
