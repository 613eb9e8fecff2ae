// Stand-in for the global keyboard hook: this machine has no keyboard to hook, so the console
// presses and releases the triggers that the bindings give a key.
using Murmur.Abstractions;

namespace Murmur.Stubs;

public sealed class StubHotkeys : IHotkeySource
{
    private HashSet<HotkeyTrigger> _bound = [];

    public event EventHandler<HotkeyEventArgs>? Pressed;
    public event EventHandler<HotkeyEventArgs>? Released;

    public bool Start(HotkeyBindings bindings)
    {
        _bound = [.. bindings.ToDictionary().Values];
        return true;
    }

    public void StopListening() => _bound = [];

    public void Dispose() => StopListening();

    /// <summary>True when the trigger has a key, so that Press and Release reach the engine.</summary>
    public bool Binds(HotkeyTrigger trigger) => _bound.Contains(trigger);

    public void Press(HotkeyTrigger trigger)
    {
        if (Binds(trigger)) Pressed?.Invoke(this, new HotkeyEventArgs(trigger));
    }

    public void Release(HotkeyTrigger trigger)
    {
        if (Binds(trigger)) Released?.Invoke(this, new HotkeyEventArgs(trigger));
    }
}
