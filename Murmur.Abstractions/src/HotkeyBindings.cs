namespace Murmur.Abstractions;

/// <summary>
/// The virtual-key codes that trigger each action. <see cref="CursorCommandKey"/>, <see cref="PolishKey"/> and
/// <see cref="TranslateKey"/> are optional, so users who do not want a second or third hotkey can leave it unset.
/// </summary>
public sealed record HotkeyBindings(
    int DictationKey,
    int? CursorCommandKey = null,
    int? PolishKey = null,
    int? TranslateKey = null)
{
    /// <summary>Maps each configured key to its action; unset optional keys are skipped and the first binding of a key wins.</summary>
    public Dictionary<int, HotkeyTrigger> ToDictionary()
    {
        // Dictation goes in first and unconditionally, so it always keeps its key.
        Dictionary<int, HotkeyTrigger> map = new() { [this.DictationKey] = HotkeyTrigger.Dictation };
        if (this.CursorCommandKey is int commandKey)
        {
            // TryAdd keeps earlier bindings. If DictationKey and PolishKey are both 120, the map
            // holds only 120 → Dictation.
            map.TryAdd(commandKey, HotkeyTrigger.CursorCommand);
        }
        if (this.PolishKey is int polishKey)
        {
            map.TryAdd(polishKey, HotkeyTrigger.Polish);
        }
        if (this.TranslateKey is int translateKey)
        {
            map.TryAdd(translateKey, HotkeyTrigger.Translate);
        }
        return map;
    }
}
