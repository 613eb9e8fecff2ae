namespace Murmur.Abstractions;

/// <summary>
/// Keys are paced by the timing value so that Cursor's command picker can settle.
/// </summary>
public interface ICursorCommandInjector
{
    /// <summary>Types a cursor command into the active Cursor composer; returns false when none is focused.</summary>
    ValueTask<bool> InjectCursorCommandAsync(
        CursorCommandInjection injection,
        CursorInjectionTiming timing,
        Func<bool> canContinue,
        CancellationToken cancellationToken);
}
