/*
 * Wires the stores, the skill catalog, the workspace file index, the resolver and four
 * text-transform providers into one DictationEngine, then reads standard input until it ends. Each
 * line is a verb, a colon and words. UtterAsync lets the microphone hear the words and drives a
 * press and a release, polling the engine's state in between. Bindings and CursorContext are
 * passed as callbacks, so the engine reads the current settings whenever it needs them.
 */
using Murmur.Abstractions;
using Murmur.Core;
using Murmur.Core.Cursor;
using Murmur.Dictionary;
using Murmur.Stubs;

// Creates the real classes over the stand-ins for the machine, then turns each input line into
// an utterance: a key held while the microphone hears the words, then released.
var diagnostics = args.Contains("--speech-diagnostics");
// Runs before the settings and history stores are opened, so they read files already brought over
// from the legacy data folder.
DataMigration.Run();
var settings = new AppSettings(AppSettings.DefaultPath);
var history = new TranscriptStore(TranscriptStore.DefaultPath);
var skills = new CursorSkillCatalog();
var files = new WorkspaceFileIndex();
var resolver = new CursorCommandResolver(skills, files);
var desktop = new StubDesktop();
var microphone = new StubMicrophone();
var hotkeys = new StubHotkeys();
var http = new HttpClient();
ITextTransformProvider[] providers =
[
    new ClaudeTextTransformProvider(http),
    new OpenAiTextTransformProvider(http),
    new GeminiTextTransformProvider(http),
    new CursorTextTransformProvider(http, new CursorCliRunner()),
];
var addons = new TextAddonService(settings, new StubKeyStore(), history, desktop, providers);
// The last transform handed off, so that a line ends only when its polish or translation has.
var transforming = Task.CompletedTask;

// The transform callback stores its task in transforming, which UtterAsync waits on before the
// next line is read.
var engine = new DictationEngine(
    microphone, hotkeys, new StubTranscriber(microphone), desktop,
    () => DictionaryFile.Load(DictionaryFile.DefaultPath),
    shouldInject: () => settings.Data.InjectText,
    hotkeyBindings: Bindings,
    cursorContext: CursorContext,
    transform: (result, kind, canDeliver) => transforming = addons.TransformAsync(result, kind, canDeliver),
    captureTarget: desktop.CaptureTarget);
engine.Completed += (_, result) =>
{
    var corrections = string.Join(", ", result.Corrections.Select(c => $"{c.From} → {c.To}"));
    Console.WriteLine($"[{result.At:HH:mm:ss}] {result.AudioDuration.TotalSeconds:0.0} s audio, " +
        $"{result.ProcessingTime.TotalSeconds:0.00} s processing: {result.Text}" +
        (corrections.Length > 0 ? $" (corrected: {corrections})" : ""));
    // KeepHistory is the persist flag: when it is false, the record stays only in this session's
    // list and is not written to the file.
    history.Add(result.ToRecord(), settings.Data.KeepHistory);
};
engine.Failed += (_, _) => Console.WriteLine("error: " + engine.LastError);
if (diagnostics) engine.Diagnostic += line => Console.WriteLine("diagnostic: " + line);

engine.Start();
while (Console.ReadLine() is { } line)
{
    // Only the first colon splits the line, so "focus: a: b" focuses "a: b". A line with no colon
    // gets empty words.
    var parts = line.Split(':', 2);
    var verb = parts[0].Trim();
    var words = parts.Length == 2 ? parts[1].Trim() : string.Empty;
    HotkeyTrigger? trigger = verb switch
    {
        "dictate" => HotkeyTrigger.Dictation,
        "command" => HotkeyTrigger.CursorCommand,
        "polish" => HotkeyTrigger.Polish,
        "translate" => HotkeyTrigger.Translate,
        _ => null,
    };
    // A trigger whose key is unbound is refused here, because WhenAsync has no time limit and
    // could wait for a recording that never starts.
    if (trigger is { } key && !hotkeys.Binds(key))
        Console.WriteLine($"No key is bound to {key}; switch it on in settings.json.");
    else if (trigger is { } held)
        await UtterAsync(words, () => hotkeys.Press(held), () => hotkeys.Release(held));
    else if (verb == "record")
        await UtterAsync(words, engine.TogglePushToTalk, engine.TogglePushToTalk);
    else if (verb == "focus")
        desktop.Focus(words);
    else if (verb.Length > 0)
        Console.WriteLine("Lines: dictate:, command:, polish:, translate:, record: <words>, or focus: <window title>.");
}
await engine.DisposeAsync();

HotkeyBindings Bindings()
{
    var data = settings.Data;
    return new HotkeyBindings(data.PushToTalkKey,
        data.CursorAddonEnabled ? data.CursorCommandKey : null,
        data.PolishEnabled ? data.PolishKey : null,
        data.TranslateEnabled ? data.TranslateKey : null);
}

// The engine calls this for each Cursor-command utterance. Both indexes reload every time, so new
// skills or files appear without a restart. An empty workspace setting falls back to the folder
// parsed from the window title, which may be null.
CursorUtteranceContext CursorContext()
{
    var data = settings.Data;
    var workspace = data.CursorWorkspacePath.Length > 0 ? data.CursorWorkspacePath : desktop.TryParseWorkspaceFromTitle();
    skills.Reload(CursorSkillCatalog.DefaultPath, workspace);
    files.Reload(workspace);
    if (diagnostics) Console.WriteLine($"diagnostic: {skills.Count} skill aliases");
    return new CursorUtteranceContext(data.CursorAddonEnabled, data.CursorPickerDelayMs, data.CursorWarnIfNotFocused,
        resolver, desktop, desktop, data.CursorPrefixDelayMs, data.CursorCharacterDelayMs);
}

async Task UtterAsync(string words, Action press, Action release)
{
    microphone.Hear(words);
    press();
    // Releasing only once the engine reports Recording keeps the release from arriving before the
    // recording has begun.
    await WhenAsync(() => engine.State == DictationState.Recording);
    release();
    await WhenAsync(() => engine.State == DictationState.Idle);
    // The engine reports a failed transform itself; this only waits for it to end.
    await Task.WhenAny(transforming);
}

// Polls every 10 ms with no time limit.
static async Task WhenAsync(Func<bool> condition)
{
    while (!condition()) await Task.Delay(10);
}
