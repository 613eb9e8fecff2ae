/*
 * Turns push-to-talk hotkey presses, releases and toggles into begin and end requests, which one
 * drain loop runs strictly in order so a stop never overtakes its start. A begin opens microphone
 * capture into a sample buffer. An end cancels capture and waits for the consumer. It then
 * transcribes the buffer segment by segment and applies dictionary corrections. Plain dictation
 * then raises Completed and injects the text, while Polish and Translate utterances go to the
 * transform callback along with a delivery predicate. _dispatchLock guards the request state
 * touched by hotkey threads, _gate serializes the state-changing steps of begin and end, and
 * Changed, Failed and Diagnostic report progress and errors.
 */
using System.Threading.Channels;
using Murmur.Abstractions;
using Murmur.Dictionary;

namespace Murmur.Core;

public sealed partial class DictationEngine : IAsyncDisposable
{
    private readonly IAudioCapture _capture;
    private readonly IHotkeySource _hotkey;
    private readonly ITranscriber _transcriber;
    private readonly ITextInjector _injector;
    private readonly IClock _clock;
    /// <summary>
    /// Invoked on every transcription, so dictionary edits take effect on the next utterance
    /// without rebuilding the engine.
    /// </summary>
    private readonly Func<IReadOnlyList<DictionaryEntry>> _dictionary;
    private readonly Func<bool> _shouldInject;
    private readonly Func<HotkeyBindings> _hotkeyBindings;
    private readonly Func<Cursor.CursorUtteranceContext>? _cursorContext;
    private readonly Func<DictationResult, TextTransformKind, Func<bool>, Task>? _transform;
    private readonly Func<Func<bool>>? _captureTarget;
    /// <summary>
    /// Transform tasks still running; completed ones are pruned whenever a new one is added, and
    /// DisposeAsync awaits the rest.
    /// </summary>
    private readonly List<Task> _remoteTasks = [];
    /// <summary>
    /// Target guard captured when a Polish or Translate utterance stops; null for plain dictation
    /// or when no capture callback was supplied.
    /// </summary>
    private Func<bool>? _deliveryGuard;
    /// <summary>
    /// Incremented at each recording start; a transform's delivery predicate compares it with the
    /// value read when that transform was queued, so any newer recording refuses older results.
    /// </summary>
    private long _recordingRevision;
    private bool _disposed;
    /// <summary>
    /// Serializes the begin and end steps that read or replace State, _buffer, _recording and
    /// _consume.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Protects _recordingRequested, _pressedTrigger, _dispatch and _drainRunning, which hotkey
    /// callbacks reach from other threads.
    /// </summary>
    private readonly object _dispatchLock = new();
    private readonly Queue<Func<Task>> _dispatch = new();
    private bool _drainRunning;
    /// <summary>
    /// The requested recording state, as opposed to State; a request matching it is dropped, so
    /// repeated presses or releases queue nothing extra.
    /// </summary>
    private bool _recordingRequested;
    /// <summary>
    /// Trigger whose press started the current request; only a release of that same trigger ends
    /// it.
    /// </summary>
    private HotkeyTrigger? _pressedTrigger;
    private CancellationTokenSource? _recording;
    private Task? _consume;
    private List<float>? _buffer;
    private DateTimeOffset _startedAt;
    /// <summary>
    /// Recorded at begin; decides plain, Polish or Translate handling when the utterance is
    /// processed.
    /// </summary>
    private HotkeyTrigger _utteranceTrigger;

    public DictationState State { get; private set; } = DictationState.Idle;
    public float Level { get; private set; }
    public string? LastError { get; private set; }
    public event EventHandler<DictationResult>? Completed;
    public event EventHandler? Changed;
    public event EventHandler? Failed;
    public event Action<string>? Diagnostic;

    public DictationEngine(
        IAudioCapture capture, IHotkeySource hotkey, ITranscriber transcriber,
        ITextInjector injector, Func<IReadOnlyList<DictionaryEntry>> dictionary,
        IClock? clock = null, Func<bool>? shouldInject = null,
        Func<HotkeyBindings>? hotkeyBindings = null,
        Func<Cursor.CursorUtteranceContext>? cursorContext = null,
        Func<DictationResult, TextTransformKind, Func<bool>, Task>? transform = null,
        Func<Func<bool>>? captureTarget = null)
    {
        _capture = capture;
        _hotkey = hotkey;
        _transcriber = transcriber;
        _injector = injector;
        _dictionary = dictionary;
        _clock = clock ?? SystemClock.Instance;
        _shouldInject = shouldInject ?? (() => true);
        // With no bindings supplied, only the default push-to-talk key is bound and the other
        // three triggers are null.
        _hotkeyBindings = hotkeyBindings ?? (() => new HotkeyBindings(MurmurDefaults.PushToTalkKey, null, null, null));
        _cursorContext = cursorContext;
        _transform = transform;
        _captureTarget = captureTarget;
        _hotkey.Pressed += OnHotkeyPressed;
        _hotkey.Released += OnHotkeyReleased;
    }

    public bool Start()
    {
        // Not awaited: load errors surface through Fail, not through Start's return value.
        _ = EnsureModelLoadedAsync();
        return ArmHook();
    }

    // Fast re-arm: just rebind the hook (keeps the warm model/transcriber).
    public bool RestartHook() => ArmHook();

    private bool ArmHook()
    {
        if (!_hotkey.Start(_hotkeyBindings.Invoke()))
        {
            Fail("The global push-to-talk key is unavailable. Connect a keyboard and use the chosen push-to-talk key, or use the RECORD button.");
            return false;
        }
        // Only the hotkey-unavailable message is cleared on success, so unrelated errors stay
        // visible.
        if (LastError != null && LastError.Contains("push-to-talk key is unavailable", StringComparison.Ordinal))
            LastError = null;
        return true;
    }

    public Task ReloadModelAsync() => EnsureModelLoadedAsync();

    private async Task EnsureModelLoadedAsync()
    {
        try
        {
            if (_transcriber.IsReady) return;
            if (!await _transcriber.LoadAsync(CancellationToken.None).ConfigureAwait(false)) Fail("Speech model did not load. Reinstall DORVEREN Dictate to restore it.");
        }
        catch (Exception ex) { Fail("Speech model failed to load: " + ex.Message); }
    }

    public void TogglePushToTalk()
    {
        lock (_dispatchLock)
        {
            // Toggling records under the Dictation trigger. While it is on, hotkey presses are
            // ignored, but a Dictation release stops it.
            if (_recordingRequested)
            {
                // Clearing the pressed trigger lets the next hotkey press start a fresh recording.
                _pressedTrigger = null;
                RequestRecordingLocked(false, HotkeyTrigger.Dictation);
            }
            else
            {
                _pressedTrigger = HotkeyTrigger.Dictation;
                RequestRecordingLocked(true, HotkeyTrigger.Dictation);
            }
        }
    }

    private void OnHotkeyPressed(object? sender, HotkeyEventArgs e)
    {
        lock (_dispatchLock)
        {
            // A second trigger pressed while one is held is ignored; pressing Polish while holding
            // the Dictation key keeps the Dictation recording.
            if (_pressedTrigger is not null) return;
            _pressedTrigger = e.Trigger;
            RequestRecordingLocked(true, e.Trigger);
        }
    }

    private void OnHotkeyReleased(object? sender, HotkeyEventArgs e)
    {
        lock (_dispatchLock)
        {
            if (_pressedTrigger != e.Trigger) return;
            _pressedTrigger = null;
            RequestRecordingLocked(false, e.Trigger);
        }
    }

    /// <summary>
    /// Example: a press sets the request to true and queues BeginAsync; the release sets it to
    /// false and queues EndAsync; a stray second release finds false already and queues nothing.
    /// </summary>
    private void RequestRecordingLocked(bool recording, HotkeyTrigger trigger)
    {
        if (_recordingRequested == recording) return;
        _recordingRequested = recording;
        EnqueueLocked(recording ? () => BeginAsync(trigger) : EndAsync);
    }

    private void EnqueueLocked(Func<Task> work)
    {
        _dispatch.Enqueue(work);
        // The empty check and flag reset in DrainAsync happen under the same lock, so work
        // enqueued here is either picked up by the running loop or starts a new one.
        if (_drainRunning) return;
        _drainRunning = true;
        _ = DrainAsync();
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            Func<Task> work;
            lock (_dispatchLock)
            {
                if (_dispatch.Count == 0)
                {
                    _drainRunning = false;
                    return;
                }
                work = _dispatch.Dequeue();
            }
            // Each item runs to completion before the next is dequeued; an exception is reported
            // and the loop keeps draining.
            try { await work().ConfigureAwait(false); }
            catch (Exception ex) { Fail("Dictation failed: " + Describe(ex)); }
        }
    }

    private async Task BeginAsync(HotkeyTrigger trigger)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A begin arriving while an earlier utterance is still transcribing is dropped; its
            // matching end then sees State is not Recording and returns.
            if (State != DictationState.Idle) return;
            Interlocked.Increment(ref _recordingRevision);
            _buffer = [];
            _utteranceTrigger = trigger;
            _startedAt = _clock.Now;
            // A microphone failure ends a recording with no end step, which leaves its token
            // source here.
            _recording?.Dispose();
            _recording = new CancellationTokenSource();
            SetState(DictationState.Recording);
            Trace("recording started; opening microphone");
            // Not awaited: consumption runs until EndAsync cancels the token, and the task is kept
            // so EndAsync can wait for it.
            _consume = ConsumeCaptureAsync(_recording.Token);
        }
        finally { _gate.Release(); }
    }

    private async Task ConsumeCaptureAsync(CancellationToken token)
    {
        try
        {
            await foreach (var chunk in _capture.CaptureAsync(token).ConfigureAwait(false))
            {
                // Checked before appending, so chunks arriving after the state leaves Recording
                // are not added.
                if (State != DictationState.Recording) break;
                _buffer?.AddRange(chunk.Samples.Span);
                Level = chunk.Rms();
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Microphone failed to open or was revoked: clear the request so the
            // next press can start, and say so instead of failing silently.
            lock (_dispatchLock) _recordingRequested = false;
            // The state returns to Idle, so a later EndAsync stops at its Recording check instead
            // of transcribing a partial buffer.
            Fail("Microphone did not open: " + Describe(ex));
            SetState(DictationState.Idle);
        }
        finally { Level = 0; Changed?.Invoke(this, EventArgs.Empty); }
    }

    private async Task EndAsync()
    {
        Task? consume;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // An end with no running recording, for example after a microphone failure reset the
            // state, does nothing.
            if (State != DictationState.Recording) return;
            // The target guard is captured at stop time, before capture is cancelled, and only for
            // Polish or Translate utterances.
            _deliveryGuard = _utteranceTrigger is HotkeyTrigger.Polish or HotkeyTrigger.Translate
                ? _captureTarget?.Invoke()
                : null;
            Trace("stop requested; cancelling microphone capture");
            // The consumer task is taken out here and awaited only after the gate is released, so
            // the gate is not held while capture winds down.
            await _recording!.CancelAsync().ConfigureAwait(false);
            consume = _consume;
            _consume = null;
        }
        finally { _gate.Release(); }
        if (consume is not null) await consume.ConfigureAwait(false);

        // Read after the consumer finished, so the count covers the whole utterance.
        Trace($"microphone stopped; captured {_buffer?.Count ?? 0} samples from {_capture.DeviceName ?? "default input"}");
        await _gate.WaitAsync().ConfigureAwait(false);
        List<float> samples;
        try
        {
            // The state can leave Recording while the consumer is awaited, such as through the
            // microphone failure path; the token source is then disposed and nothing is
            // transcribed.
            if (State != DictationState.Recording) { _recording?.Dispose(); _recording = null; return; }
            // The buffer passes to this call; clearing the field means no later append can reach
            // it.
            samples = _buffer!;
            _buffer = null;
            Level = 0;
            SetState(DictationState.Transcribing);
            Trace("transcription started");
        }
        finally { _gate.Release(); }

        try { await ProcessAsync(samples).ConfigureAwait(false); }
        finally
        {
            // Runs even if processing throws, so the engine returns to Idle while the drain loop
            // reports the exception.
            _recording?.Dispose();
            _recording = null;
            SetState(DictationState.Idle);
        }
    }

    private async Task ProcessAsync(List<float> samples)
    {
        if (samples is null || samples.Count == 0)
        {
            if (!string.IsNullOrEmpty(LastError)) return;   // capture failed; don't mask it
            Fail("Nothing was captured. Hold Right Ctrl longer, or check the microphone.");
            return;
        }
        // Checked before the model is touched, so blocked input is reported rather than
        // transcribed as silence.
        if (_capture.LooksLikeBlockedMicrophone)
        {
            Fail("DORVEREN Dictate is receiving digital silence instead of microphone audio. Check the operating-system microphone permission and selected input device.");
            return;
        }
        if (!_transcriber.IsReady && !await _transcriber.LoadAsync(CancellationToken.None).ConfigureAwait(false))
        {
            Fail("Speech model did not load. Reinstall DORVEREN Dictate to restore it.");
            return;
        }
        var releasedAt = _clock.Now;
        // Copied once; the same array feeds segmentation and the result's duration.
        var audio = new ReadOnlyMemory<float>(samples.ToArray());
        var entries = _dictionary();
        var bias = DictionaryCorrector.BiasPhrases(entries);
        // Segments are transcribed in order, blank results dropped and the rest trimmed and joined
        // with single spaces, e.g. "hello " and "world" give "hello world".
        var segments = AudioSegmenter.Split(audio);
        var transcripts = new List<string>(segments.Count);
        try
        {
            // Any failing segment discards the text of every segment, including those already
            // transcribed.
            foreach (var segment in segments)
            {
                var text = await _transcriber.TranscribeAsync(segment, bias, CancellationToken.None).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(text)) transcripts.Add(text.Trim());
            }
        }
        catch (Exception ex) { Fail("Transcription failed: " + ex.Message); return; }
        var transcript = string.Join(' ', transcripts);
        if (string.IsNullOrWhiteSpace(transcript))
        {
            // Quiet capture counts as no speech and ends silently with the error cleared; e.g.
            // samples all at 0.005 give RMS 0.005, below 0.01, while louder audio with no text is
            // reported.
            if (Rms(samples) < 0.01f) { LastError = null; return; }
            Fail("Heard audio but the model returned no text. Speak closer, in English for Cycle 1.");
            return;
        }
        // Dictionary entries serve twice: as bias phrases for the transcriber and as corrections
        // on the joined transcript.
        var correction = new DictionaryCorrector(entries).Apply(transcript);
        var corrected = correction.Text;
        LastError = null;
        // Carries the time processing began, the audio length, the elapsed processing time, the
        // corrected text and the applied corrections.
        var result = new DictationResult(
            releasedAt, new AudioChunk(audio).Duration,
            _clock.Now - releasedAt, corrected, correction.Applied);

        if (_utteranceTrigger is HotkeyTrigger.Polish or HotkeyTrigger.Translate)
        {
            var kind = _utteranceTrigger == HotkeyTrigger.Polish
                ? TextTransformKind.Polish
                : TextTransformKind.Translate;
            if (_transform is null)
            {
                // Without a transform the plain result is still published through Completed, but
                // nothing is injected.
                Completed?.Invoke(this, result);
                Fail("Remote add-on is unavailable. Original kept; nothing pasted.");
                return;
            }
            // Delivery is allowed only while the engine is not disposed, injection is still
            // allowed, no newer recording has started (revision unchanged), the engine is not
            // recording, and the target guard approves. A transform that answers before this
            // utterance's Transcribing state ends is still delivered. With no guard, delivery is
            // always refused.
            var revision = Volatile.Read(ref _recordingRevision);
            // Revision and guard are copied now, so a later recording cannot swap them under this
            // transform.
            var guard = _deliveryGuard;
            _remoteTasks.RemoveAll(task => task.IsCompleted);
            _remoteTasks.Add(RunTransformAsync(
                result,
                kind,
                () => !_disposed
                    && _shouldInject()
                    && revision == Volatile.Read(ref _recordingRevision)
                    && State != DictationState.Recording
                    && (guard?.Invoke() ?? false)));
            return;
        }
        // Completed fires before the injection check, so listeners get the result even when
        // injection is turned off.
        Completed?.Invoke(this, result);
        if (!_shouldInject()) return;
        // A false return from injection is reported as a failure; the text was still published
        // above.
        if (!await InjectCorrectedAsync(corrected).ConfigureAwait(false))
            Fail(InsertFailedMessage);
    }

    private async Task RunTransformAsync(
        DictationResult result,
        TextTransformKind kind,
        Func<bool> canDeliver)
    {
        // Exceptions from the transform become a Fail message instead of escaping the unobserved
        // task.
        try { await _transform!(result, kind, canDeliver).ConfigureAwait(false); }
        catch (Exception ex) { Fail(TextAddonService.SafeError(ex)); }
    }

    private void Fail(string message)
    {
        // State is left unchanged; callers set it themselves where needed.
        LastError = message;
        Failed?.Invoke(this, EventArgs.Empty);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Trace(string message)
    {
        // Handler exceptions are swallowed so tracing cannot interrupt capture or transcription.
        try { Diagnostic?.Invoke(message); }
        catch (Exception) { }
    }

    private static float Rms(List<float> samples)
    {
        if (samples.Count == 0) return 0;
        double sum = 0;
        // Accumulated in double to limit rounding over long buffers; e.g. [0.3, -0.4] gives
        // sqrt((0.09 + 0.16) / 2) ≈ 0.354.
        foreach (var s in samples) sum += s * (double)s;
        return (float)Math.Sqrt(sum / samples.Count);
    }

    private static string Describe(Exception ex)
    {
        var parts = new List<string>();
        // One entry per exception in the inner chain, formatted as type name, message, HResult as
        // eight hex digits and any missing file name, then joined with " | ".
        for (var current = ex; current is not null; current = current.InnerException)
        {
            var message = string.IsNullOrWhiteSpace(current.Message) ? "(no message)" : current.Message;
            var missing = current is FileNotFoundException file && !string.IsNullOrEmpty(file.FileName)
                ? " missing=" + file.FileName
                : string.Empty;
            parts.Add($"{current.GetType().Name}: {message} (0x{current.HResult:X8}){missing}");
        }
        return string.Join(" | ", parts);
    }

    private void SetState(DictationState state)
    {
        State = state;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so pending transforms' delivery predicates refuse while their tasks are
        // awaited.
        _disposed = true;
        await Task.WhenAll(_remoteTasks).ConfigureAwait(false);
        // Unsubscribed so no new begin or end requests are queued during teardown.
        _hotkey.Pressed -= OnHotkeyPressed;
        _hotkey.Released -= OnHotkeyReleased;
        _hotkey.Dispose();
        if (_recording is not null) { await _recording.CancelAsync().ConfigureAwait(false); _recording.Dispose(); _recording = null; }
        // Stops capture and waits for the consumer, ignoring any error it ends with.
        if (_consume is not null) { try { await _consume.ConfigureAwait(false); } catch (Exception) { } _consume = null; }
        await _capture.DisposeAsync().ConfigureAwait(false);
        await _transcriber.DisposeAsync().ConfigureAwait(false);
        // Disposed last, after every step that might still wait on it.
        _gate.Dispose();
    }
}
