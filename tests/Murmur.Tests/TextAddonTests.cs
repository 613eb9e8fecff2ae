/*
 * Tests that a polish or translate hotkey sends the transcribed utterance through the text add-on
 * service, types the transformed text on the desktop and records both texts in the transcript
 * store. Each test builds a fresh engine, taps a hotkey and polls with Wait.Until for a visible
 * effect. It then checks the typed text and the single stored record.
 */
using Murmur.Abstractions;
using Murmur.Core;

namespace Murmur.Tests;

public class TextAddonTests
{
    private readonly string _folder = Wait.TempFolder();
    private readonly FakeHotkeys _hotkeys = new();
    private readonly FakeDesktop _desktop = new();
    private TranscriptStore? _store;

    /// <summary>
    /// The fake runner always answers "Hello there." and the transcriber always hears "hello
    /// there", so the raw and transformed texts differ only in case and punctuation. A null key
    /// stands for a missing API key. canDeliver is what the capture-target check returns at
    /// delivery time.
    /// </summary>
    private DictationEngine Engine(string? key, bool keepHistory = true, bool canDeliver = true)
    {
        var settings = new AppSettings(Path.Combine(_folder, "settings.json"));
        settings.Update(new SettingsData { TextProvider = "cursor", TextModel = "auto", KeepHistory = keepHistory });
        _store = new TranscriptStore(Path.Combine(_folder, "transcripts.jsonl"));
        var runner = new FakeRunner(new CursorCliResult(0, "Hello there."));
        var service = new TextAddonService(settings, new FakeKeys(key), _store, _desktop,
            [new CursorTextTransformProvider(new HttpClient(), runner)]);
        var capture = new FakeCapture { Samples = Enumerable.Repeat(0.1f, 16_000).ToArray() };
        return new DictationEngine(capture, _hotkeys, new FakeTranscriber("hello there"), _desktop, () => [],
            transform: service.TransformAsync, captureTarget: () => () => canDeliver);
    }

    /// <summary>
    /// Fails unless exactly one record exists, and needs Engine to have set _store first.
    /// </summary>
    private TranscriptRecord Record => Assert.Single(_store!.Records);

    [Fact]
    public async Task APolishUtteranceTypesTheProvidersTextAndKeepsBoth()
    {
        Engine("k");

        _hotkeys.Tap(HotkeyTrigger.Polish);

        await Wait.Until(() => _desktop.Typed.Count == 1);
        Assert.Equal("Hello there.", _desktop.Typed[0]);
        Assert.Equal(("hello there", "Hello there.", "Completed", TextTransformKind.Polish, null),
            (Record.Text, Record.TransformedText, Record.TransformStatus, Record.TransformKind, Record.TargetLanguage));
        // A second store reading the same file shows that the record was written to disk and not
        // only held in memory.
        Assert.Equal("Completed", Assert.Single(new TranscriptStore(Path.Combine(_folder, "transcripts.jsonl")).Records).TransformStatus);
    }

    [Fact]
    public async Task TextIsNotTypedOnceDeliveryIsNoLongerAllowed()
    {
        var engine = Engine("k", canDeliver: false);

        _hotkeys.Tap(HotkeyTrigger.Translate);

        // Waits on the record's status rather than on typed text, because this test expects
        // nothing to be typed.
        await Wait.Until(() => _store!.Records.Count == 1 && Record.TransformStatus == "Completed");
        await engine.DisposeAsync();
        // No target language is set in the settings, so the record shows "English".
        Assert.Equal("English", Record.TargetLanguage);
        Assert.Empty(_desktop.Typed);
    }

    [Fact]
    public async Task AMissingKeyFailsTheRecordAndTheEngineSaysWhy()
    {
        var engine = Engine(null);

        _hotkeys.Tap(HotkeyTrigger.Polish);

        await Wait.Until(() => engine.LastError is not null);
        Assert.Equal("Enter a Cursor API key.", engine.LastError);
        Assert.Equal(("Failed", "Enter a Cursor API key."), (Record.TransformStatus, Record.TransformError));
        Assert.Empty(_desktop.Typed);
    }

    [Fact]
    public async Task WithoutHistoryTheRecordStaysOutOfTheFile()
    {
        Engine("k", keepHistory: false);

        _hotkeys.Tap(HotkeyTrigger.Polish);

        await Wait.Until(() => _desktop.Typed.Count == 1);
        Assert.Equal("Completed", Record.TransformStatus);
        // The record stays in memory, but a fresh store reading the file finds none.
        Assert.Empty(new TranscriptStore(Path.Combine(_folder, "transcripts.jsonl")).Records);
    }

    [Fact]
    public void SafeErrorNamesOnlyTheKindOfAFailure()
    {
        Assert.Equal("Enter a key.", TextAddonService.SafeError(new InvalidOperationException("Enter a key.")));
        Assert.Equal("The text request timed out. Original kept; nothing pasted.", TextAddonService.SafeError(new TaskCanceledException()));
        // The message carries the key inside a URL, so the test checks only that the secret text
        // is left out.
        Assert.DoesNotContain("secret", TextAddonService.SafeError(new HttpRequestException("https://x?key=secret")));
        // Messages of other exception types are dropped and only the type name is kept.
        Assert.Equal("The text request failed (FormatException). Original kept; nothing pasted.",
            TextAddonService.SafeError(new FormatException("body secret")));
    }
}
