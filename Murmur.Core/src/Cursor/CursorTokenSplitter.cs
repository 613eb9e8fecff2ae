namespace Murmur.Core.Cursor;

/// <summary>
/// Splits the leading token from an utterance. Slash-prefixed words (skills)
/// and @-prefixed words (files) are separated from the rest of the utterance
/// with terminal punctuation stripped off the token.
/// </summary>
public static class CursorTokenSplitter
{
    /// <param name="text">The full utterance.</param>
    /// <returns>Token plus the rest of the text.</returns>
    public static (string Token, string Remainder) Split(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        var first = trimmed[0];
        // Text without a leading slash or at-sign has no token and passes through trimmed.
        if (first is not ('/' or '@'))
        {
            return (string.Empty, trimmed);
        }

        // Only a plain space ends the token, so "/fix, the bug" gives "/fix" and "the bug".
        var spaceIndex = trimmed.IndexOf(' ');
        if (spaceIndex < 0)
        {
            return (StripTrailingPunctuation(trimmed), string.Empty);
        }

        var token = StripTrailingPunctuation(trimmed[..spaceIndex]);
        var rest = trimmed[(spaceIndex + 1)..].TrimStart();
        return (token, rest);
    }

    private static string StripTrailingPunctuation(string token)
    {
        // Length above 1 keeps the prefix character, so "/?" becomes "/" rather than empty.
        while (token.Length > 1 && token[^1] is '.' or ',' or '!' or '?' or ':' or ';')
        {
            token = token[..^1];
        }

        return token;
    }
}
