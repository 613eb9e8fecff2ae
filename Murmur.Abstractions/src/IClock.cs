/*
 * Abstracts the current time so callers can substitute a controllable clock.
 */
namespace Murmur.Abstractions;

public interface IClock
{
    DateTimeOffset Now { get; }
}
