/*
 * Routes a finished utterance either to plain typing or to the Cursor composer. Only the
 * CursorCommand trigger asks for a Cursor context. Plain typing through _injector is used when
 * that context is missing or disabled, when an unfocused editor has warnings off, or when the
 * resolver says NotACommand. Focus is checked once here, and the injector can check it again while
 * it types.
 */
using Murmur.Abstractions;
using Murmur.Core.Cursor;

namespace Murmur.Core;

public sealed partial class DictationEngine
{
    internal const string InsertFailedMessage =
        "Transcription completed, but the text could not be inserted into the focused application.";

    /// <summary>
    /// Types a finished utterance. A Cursor command goes to the composer when the add-on is on; returning true
    /// after a Fail keeps the generic insert message from hiding the reason.
    /// </summary>
    private async Task<bool> InjectCorrectedAsync(string text)
    {
        // The context delegate runs only for Cursor-command utterances, so any loading it does is
        // skipped for ordinary dictation.
        var context = _utteranceTrigger == HotkeyTrigger.CursorCommand ? _cursorContext?.Invoke() : null;
        if (context is not { Enabled: true })
            return await _injector.InjectAsync(text, CancellationToken.None).ConfigureAwait(false);
        if (!context.Focus.IsCursorFocused())
        {
            if (!context.WarnIfNotFocused)
                return await _injector.InjectAsync(text, CancellationToken.None).ConfigureAwait(false);
            Fail("Cursor is not focused, so the command was not typed. Bring Cursor to the front and try again.");
            return true;
        }
        var resolution = context.Resolver.Resolve(text);
        switch (resolution.Status)
        {
            case CursorResolutionStatus.Resolved:
                // IsCursorFocused is passed as a delegate rather than a value, so the injector can
                // ask again while it types.
                return await context.Injector.InjectCursorCommandAsync(
                    resolution.Injection!.Value,
                    new CursorInjectionTiming(context.PrefixDelayMs, context.CharacterDelayMs, context.PickerDelayMs),
                    context.Focus.IsCursorFocused,
                    CancellationToken.None).ConfigureAwait(false);
            case CursorResolutionStatus.NotACommand:
                return await _injector.InjectAsync(text, CancellationToken.None).ConfigureAwait(false);
            // Ambiguous, Unresolved and any other status end here, and the resolver's own message
            // is used ahead of the fallback.
            default:
                Fail(resolution.Message ?? "The Cursor command could not be resolved.");
                return true;
        }
    }
}
