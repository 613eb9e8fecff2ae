/*
 * Tests whole-word replacement and bias phrases in DictionaryCorrector, the one-entry-a-line
 * format of DictionaryFile, and how AudioSegmenter splits long audio at quiet stretches.
 */
using Murmur.Core;
using Murmur.Dictionary;

namespace Murmur.Tests;

public class DictionaryTests
{
    /// <summary>
    /// The lowercase "openai" repeat, which has no sounds-like phrases, checks that BiasPhrases
    /// drops duplicate terms.
    /// </summary>
    private static readonly DictionaryEntry[] Entries =
    [
        new("OpenAI", ["open ai", "open"]),
        new("Kubernetes", ["cube and eighties"]),
        new("openai", []),
    ];

    [Fact]
    public void ApplyReplacesWholeWordsLongestFirst()
    {
        var result = new DictionaryCorrector(Entries).Apply("Open AI runs kubernetes, not Cube and Eighties; reopen OpenAI");

        // "Open AI" matches "open ai" regardless of case, so the shorter "open" never fires inside
        // it or inside "reopen". A term in the wrong case, "kubernetes", is corrected too. The
        // existing "OpenAI" is not recorded as a correction.
        Assert.Equal("OpenAI runs Kubernetes, not Kubernetes; reopen OpenAI", result.Text);
        Assert.Equal(
            [new AppliedCorrection("Open AI", "OpenAI"), new AppliedCorrection("kubernetes", "Kubernetes"), new AppliedCorrection("Cube and Eighties", "Kubernetes")],
            result.Applied);
    }

    [Fact]
    public void ApplyWithoutAMatchChangesNothing()
    {
        var result = new DictionaryCorrector(Entries).Apply("nothing here");

        Assert.Equal("nothing here", result.Text);
        Assert.Empty(result.Applied);
        Assert.Empty(new DictionaryCorrector([]).Apply("text").Applied);
    }

    [Fact]
    public void BiasPhrasesAreTheDistinctTerms() =>
        Assert.Equal(["OpenAI", "Kubernetes"], DictionaryCorrector.BiasPhrases(Entries));

    [Fact]
    public void TheFileHoldsOneEntryALine()
    {
        var path = Path.Combine(Wait.TempFolder(), "dictionary.txt");
        // The blank line is skipped, and the padded bare term becomes an entry with no sounds-like
        // phrases.
        File.WriteAllLines(path, ["OpenAI: open ai, open a i", "", "  Kubernetes  "]);

        var entries = DictionaryFile.Load(path);

        Assert.Equal("OpenAI", entries[0].Term);
        Assert.Equal(["open ai", "open a i"], entries[0].SoundsLike);
        Assert.Equal("Kubernetes", entries[1].Term);
        Assert.Empty(entries[1].SoundsLike);
        Assert.Equal(2, entries.Count);
        Assert.Empty(DictionaryFile.Load(path + ".missing"));
    }
}

public class AudioSegmenterTests
{
    [Fact]
    public void ShortAudioIsOnePiece() =>
        Assert.Equal(16_000 * 30, Assert.Single(AudioSegmenter.Split(new float[16_000 * 30])).Length);

    [Fact]
    public void LongAudioIsCutAtItsQuietStretchAndNothingIsLost()
    {
        // 70 s of a loud alternating signal, so the cleared pause is the only quiet stretch.
        var audio = Enumerable.Range(0, 16_000 * 70).Select(i => i % 2 == 0 ? 0.3f : -0.3f).ToArray();
        // A pause from 27.0 s to 27.5 s, inside the last seconds before the 30 s mark.
        Array.Clear(audio, 16_000 * 27, 8_000);

        var pieces = AudioSegmenter.Split(audio);

        // The first cut must land inside the pause, and the joined pieces must give back every
        // sample in order.
        Assert.InRange(pieces[0].Length, 16_000 * 27, 16_000 * 27 + 8_000);
        Assert.All(pieces, piece => Assert.True(piece.Length <= 16_000 * 30));
        Assert.Equal(audio, pieces.SelectMany(piece => piece.ToArray()));
    }
}
