namespace Murmur.Abstractions;

/// <summary>
/// Turns speech audio into text. This is the single seam between the engine and the speech model — the
/// local backend and any future cloud backend implement the same contract, so the choice of model lives
/// entirely inside the implementation.
/// </summary>
public interface ITranscriber : IAsyncDisposable
{
    /// <summary>
    /// Samples given to TranscribeAsync use AudioChunk's format, mono at 16 kHz, which every
    /// backend shares. LoadAsync returning false means there is no model to use.
    /// </summary>
    bool IsReady { get; }

    /// <summary>Loads the model, downloading it first on first run. Returns false if the model is unavailable.</summary>
    ValueTask<bool> LoadAsync(CancellationToken cancellationToken);

    /// <summary>Transcribes speech audio into text.</summary>
    /// <param name="biasPhrases">Vocabulary used to bias the decoder; empty leaves the decode untouched.</param>
    ValueTask<string> TranscribeAsync(
        ReadOnlyMemory<float> samples,
        IReadOnlyList<string> biasPhrases,
        CancellationToken cancellationToken);
}
