using Murmur.Abstractions;

namespace Murmur.Core;

/// <summary>
/// Cuts 16 kHz audio into pieces of at most 30 s, the longest window the speech model takes whole. A cut
/// falls at the quietest short stretch in the last seconds before each 30 s mark, so that no word is cut.
/// </summary>
public static class AudioSegmenter
{
    private const int MaxSamples = AudioChunk.SampleRate * 30;
    private const int SearchSamples = AudioChunk.SampleRate * 5;
    // 100 ms frames: long enough to span a pause between words, short enough to fit into one.
    private const int FrameSamples = AudioChunk.SampleRate / 10;

    public static IReadOnlyList<ReadOnlyMemory<float>> Split(ReadOnlyMemory<float> audio)
    {
        var pieces = new List<ReadOnlyMemory<float>>();
        var start = 0;
        while (audio.Length - start > MaxSamples)
        {
            var cut = QuietestCut(audio.Span, start + MaxSamples - SearchSamples, start + MaxSamples);
            pieces.Add(audio[start..cut]);
            start = cut;
        }
        pieces.Add(audio[start..]);
        return pieces;
    }

    /// <summary>Returns the middle of the quietest frame that lies wholly between from and to.</summary>
    private static int QuietestCut(ReadOnlySpan<float> samples, int from, int to)
    {
        var best = to;
        var bestRms = float.MaxValue;
        for (var frame = from; frame + FrameSamples <= to; frame += FrameSamples)
        {
            var rms = new AudioChunk(samples.Slice(frame, FrameSamples).ToArray()).Rms();
            if (rms < bestRms)
            {
                bestRms = rms;
                best = frame + FrameSamples / 2;
            }
        }
        return best;
    }
}
