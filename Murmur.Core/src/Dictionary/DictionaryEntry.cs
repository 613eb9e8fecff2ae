namespace Murmur.Dictionary;

/// <summary>
/// A word or phrase the user wants written as <paramref name="Term"/>, with what the speech model writes instead.
/// </summary>
public sealed record DictionaryEntry(string Term, IReadOnlyList<string> SoundsLike);

/// <summary>One replacement made in a transcript; kept in history, so it round-trips through JSON.</summary>
public sealed record AppliedCorrection(string From, string To);
