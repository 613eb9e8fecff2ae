/*
 * IClock backed by the machine's local time, exposed through one shared Instance.
 */
namespace Murmur.Abstractions;

public sealed class SystemClock : IClock
{
    public DateTimeOffset Now => DateTimeOffset.Now;

    public static SystemClock Instance { get; } = new();
}
