/*
 * Small implementations of the engine's interfaces for the tests. Each does the least the engine
 * needs and keeps what it was given for later assertions: typed text, sent commands, bias phrases
 * or the last HTTP request. Wait provides polling with a time limit and unique temporary folders.
 */
using System.Net;
using System.Runtime.CompilerServices;
using Murmur.Abstractions;
using Murmur.Core;

namespace Murmur.Tests;

/// <summary>A microphone that hears the given samples, then stays open until cancelled.</summary>
internal sealed class FakeCapture : IAudioCapture
{
    public float[] Samples { get; set; } = [];
    public bool IsCapturing => false;
    public bool LooksLikeBlockedMicrophone => false;

    public async IAsyncEnumerable<AudioChunk> CaptureAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // An empty Samples yields nothing, which is how a test gets an empty recording. After the
        // chunk, the stream waits until it is cancelled, so the recording ends only when the
        // engine stops it.
        if (Samples.Length > 0) yield return new AudioChunk(Samples);
        await Task.Delay(Timeout.Infinite, cancellationToken);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

internal sealed class FakeHotkeys : IHotkeySource
{
    public event EventHandler<HotkeyEventArgs>? Pressed;
    public event EventHandler<HotkeyEventArgs>? Released;
    public bool Start(HotkeyBindings bindings) => true;
    public void StopListening() { }
    public void Dispose() { }

    /// <summary>
    /// Raises Pressed and then Released straight away, on the caller's thread.
    /// </summary>
    public void Tap(HotkeyTrigger trigger)
    {
        Pressed?.Invoke(this, new HotkeyEventArgs(trigger));
        Released?.Invoke(this, new HotkeyEventArgs(trigger));
    }
}

internal sealed class FakeTranscriber(string text) : ITranscriber
{
    public IReadOnlyList<string>? Bias { get; private set; }
    public bool IsReady => true;
    public ValueTask<bool> LoadAsync(CancellationToken cancellationToken) => ValueTask.FromResult(true);

    public ValueTask<string> TranscribeAsync(ReadOnlyMemory<float> samples, IReadOnlyList<string> biasPhrases, CancellationToken cancellationToken)
    {
        // Kept so tests can check the phrases the engine built from the dictionary.
        Bias = biasPhrases;
        return ValueTask.FromResult(text);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>The desktop: records what is typed, and says whether Cursor is in front.</summary>
internal sealed class FakeDesktop : ITextInjector, ICursorCommandInjector, IFocusDetector
{
    public List<string> Typed { get; } = [];
    public List<CursorCommandInjection> Commands { get; } = [];
    public bool CursorFocused { get; set; } = true;

    public ValueTask<bool> InjectAsync(string text, CancellationToken cancellationToken)
    {
        Typed.Add(text);
        return ValueTask.FromResult(true);
    }

    public ValueTask<bool> InjectCursorCommandAsync(CursorCommandInjection injection, CursorInjectionTiming timing,
        Func<bool> canContinue, CancellationToken cancellationToken)
    {
        Commands.Add(injection);
        // Returns the focus callback's answer, so a command reports failure when Cursor is not in
        // front at that moment.
        return ValueTask.FromResult(canContinue());
    }

    public bool IsCursorFocused() => CursorFocused;
    public string? ForegroundProcessName() => null;
    public string? TryParseWorkspaceFromTitle() => null;
}

internal sealed class FakeKeys(string? key) : IApiKeyStore
{
    /// <summary>
    /// Every provider gets the same key, and writes and deletes are ignored.
    /// </summary>
    public Task<string?> ReadAsync(string provider, CancellationToken cancellationToken) => Task.FromResult(key);
    public Task WriteAsync(string provider, string secret, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task DeleteAsync(string provider, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Answers every request with one status and body, and keeps the last request and its body.</summary>
internal sealed class FakeHttp(HttpStatusCode status, string body) : HttpMessageHandler
{
    public HttpRequestMessage? Request { get; private set; }
    public string? Body { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Request = request;
        // The body is read during the call so the test can inspect it afterward.
        Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        return new HttpResponseMessage(status) { Content = new StringContent(body) };
    }
}

internal static class Wait
{
    public static async Task Until(Func<bool> condition)
    {
        // Checks up to 500 times, 10 ms apart (about five seconds), then makes one final check
        // that fails the test.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    public static string TempFolder()
    {
        // Creates a new folder on every call; the folder is not deleted.
        var folder = Path.Combine(Path.GetTempPath(), "murmur-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
