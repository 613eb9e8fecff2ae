namespace Murmur.Abstractions;

/// <summary>
/// Raises Pressed and Released for the keys bound through Start.
/// </summary>
public interface IHotkeySource : IDisposable
{
    event EventHandler<HotkeyEventArgs>? Pressed;

    event EventHandler<HotkeyEventArgs>? Released;

    /// <summary>Starts listening for the given bindings; returns false when the platform cannot.</summary>
    bool Start(HotkeyBindings bindings);

    void StopListening();
}
