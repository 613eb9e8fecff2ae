/*
 * Drives a full DictationEngine through hotkey taps and the record toggle, using a one-entry
 * dictionary. Results are read from the desktop's typed text and sent commands, or from LastError.
 * xUnit creates a new instance for each test, so the fields start fresh every time.
 */
using Murmur.Abstractions;
using Murmur.Core;
using Murmur.Core.Cursor;
using Murmur.Dictionary;

namespace Murmur.Tests;

public class EngineTests
{
    private readonly FakeHotkeys _hotkeys = new();
    /// <summary>
    /// One second of steady sound, so the recording is not empty.
    /// </summary>
    private readonly FakeCapture _capture = new() { Samples = Enumerable.Repeat(0.1f, 16_000).ToArray() };
    private readonly FakeDesktop _desktop = new();

    private DictationEngine Engine(FakeTranscriber transcriber, Func<CursorUtteranceContext>? cursor = null) =>
        new(_capture, _hotkeys, transcriber, _desktop, () => [new DictionaryEntry("OpenAI", ["open ai"])], cursorContext: cursor);

    [Fact]
    public async Task PushToTalkTypesTheCorrectedTextWithItsCorrections()
    {
        var transcriber = new FakeTranscriber("open ai ships");
        var engine = Engine(transcriber);
        DictationResult? completed = null;
        engine.Completed += (_, result) => completed = result;
        engine.Start();

        _hotkeys.Tap(HotkeyTrigger.Dictation);

        await Wait.Until(() => _desktop.Typed.Count == 1);
        Assert.Equal("OpenAI ships", _desktop.Typed[0]);
        // The dictionary term reaches the transcriber as a bias phrase, and the correction from
        // "open ai" is reported with the result.
        Assert.Equal(["OpenAI"], transcriber.Bias);
        Assert.Equal("OpenAI ships", completed!.Text);
        Assert.Equal(new AppliedCorrection("open ai", "OpenAI"), Assert.Single(completed.Corrections));
    }

    [Fact]
    public async Task AnEmptyRecordingSaysNothingWasCaptured()
    {
        // A recording with no samples gives the "Nothing was captured" error and types nothing.
        _capture.Samples = [];
        var engine = Engine(new FakeTranscriber("unused"));

        _hotkeys.Tap(HotkeyTrigger.Dictation);

        await Wait.Until(() => engine.LastError is not null);
        Assert.StartsWith("Nothing was captured", engine.LastError);
        Assert.Empty(_desktop.Typed);
    }

    [Fact]
    public async Task TheRecordButtonTogglesADictation()
    {
        var engine = Engine(new FakeTranscriber("hello"));

        engine.TogglePushToTalk();
        engine.TogglePushToTalk();

        await Wait.Until(() => _desktop.Typed.Count == 1);
        Assert.Equal("hello", _desktop.Typed[0]);
    }

    private DictationEngine CursorEngine(string heard)
    {
        var catalog = new CursorSkillCatalog();
        catalog.AddAlias("lucro de hoje", "lucro-de-hoje");
        var files = new WorkspaceFileIndex();
        files.Reload(null);
        // The context is enabled, with no picker delay and warnings on. The file index has no
        // workspace, so only skills can resolve.
        var context = new CursorUtteranceContext(true, 0, true, new CursorCommandResolver(catalog, files), _desktop, _desktop);
        return Engine(new FakeTranscriber(heard), () => context);
    }

    [Fact]
    public async Task ACursorCommandReachesTheComposer()
    {
        CursorEngine("skill lucro de hoje agora");

        _hotkeys.Tap(HotkeyTrigger.CursorCommand);

        await Wait.Until(() => _desktop.Commands.Count == 1);
        // The command reaches the composer, and nothing goes through plain typing.
        Assert.Equal(new CursorCommandInjection("/lucro-de-hoje", "agora"), _desktop.Commands[0]);
        Assert.Empty(_desktop.Typed);
    }

    [Fact]
    public async Task AnUnknownSkillLeavesTheResolversMessage()
    {
        var engine = CursorEngine("skill banana");

        _hotkeys.Tap(HotkeyTrigger.CursorCommand);

        await Wait.Until(() => engine.LastError is not null);
        // The resolver's message becomes LastError unchanged, rather than the generic insert
        // failure.
        Assert.Equal("No installed Cursor skill matches the spoken name.", engine.LastError);
        Assert.Empty(_desktop.Typed);
        Assert.Empty(_desktop.Commands);
    }

    [Fact]
    public async Task ACommandWithCursorInTheBackgroundIsNotTyped()
    {
        // With warnings on, an unfocused Cursor stops the command before anything is typed or
        // sent.
        _desktop.CursorFocused = false;
        var engine = CursorEngine("skill lucro de hoje");

        _hotkeys.Tap(HotkeyTrigger.CursorCommand);

        await Wait.Until(() => engine.LastError is not null);
        Assert.Contains("Cursor is not focused", engine.LastError);
        Assert.Empty(_desktop.Typed);
        Assert.Empty(_desktop.Commands);
    }
}
