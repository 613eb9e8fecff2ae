// Stand-in for the desktop: one window in front, whose title the console changes, and typing
// that prints into the console what would land in that window.
using Murmur.Abstractions;

namespace Murmur.Stubs;

public sealed class StubDesktop : IFocusDetector, ITextInjector, ICursorCommandInjector, ITextDeliveryGuard
{
    private int _window;

    public string Title { get; private set; } = "notes.txt — Editor";

    /// <summary>Brings another window to the front.</summary>
    public void Focus(string title)
    {
        Title = title.Trim();
        Interlocked.Increment(ref _window);
    }

    public bool IsCursorFocused() => ForegroundProcessName() == "Cursor";

    public string? ForegroundProcessName() => Title.Split('—')[^1].Trim();

    public string? TryParseWorkspaceFromTitle() =>
        IsCursorFocused() ? CursorWindowTitle.TryParseWorkspaceFolder(Title) : null;

    public ValueTask<bool> InjectAsync(string text, CancellationToken cancellationToken)
    {
        Console.WriteLine($"typed into [{Title}]: {text}");
        return ValueTask.FromResult(true);
    }

    public ValueTask<bool> InjectCursorCommandAsync(CursorCommandInjection injection, CursorInjectionTiming timing,
        Func<bool> canContinue, CancellationToken cancellationToken)
    {
        if (!canContinue()) return ValueTask.FromResult(false);
        var composer = string.Join(' ', new[] { injection.LeadingText, injection.Token, injection.Remainder }
            .Where(part => part.Length > 0));
        Console.WriteLine($"Cursor composer [{Title}]: {composer}");
        return ValueTask.FromResult(true);
    }

    public Func<bool> CaptureTarget()
    {
        var window = Volatile.Read(ref _window);
        return () => Volatile.Read(ref _window) == window;
    }
}
