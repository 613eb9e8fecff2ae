/*
 * Event data telling listeners which configured hotkey action was pressed or released.
 */
namespace Murmur.Abstractions;

public sealed class HotkeyEventArgs(HotkeyTrigger trigger) : EventArgs
{
    public HotkeyTrigger Trigger { get; } = trigger;
}
