using Murmur.Abstractions;

namespace Murmur.Dictionary;

/// <summary>
/// Reads the user's dictionary.txt: one entry a line, <c>Term</c> or <c>Term: heard as, other heard as</c>.
/// </summary>
public static class DictionaryFile
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppIdentity.DataFolderName,
        "dictionary.txt");

    /// <summary>Blank lines are skipped, and a missing file is an empty dictionary.</summary>
    public static IReadOnlyList<DictionaryEntry> Load(string path)
    {
        if (!File.Exists(path)) return [];
        var entries = new List<DictionaryEntry>();
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.Split(':', 2);
            var term = parts[0].Trim();
            if (term.Length == 0) continue;
            var soundsLike = parts.Length < 2
                ? []
                : parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            entries.Add(new DictionaryEntry(term, soundsLike));
        }
        return entries;
    }
}
