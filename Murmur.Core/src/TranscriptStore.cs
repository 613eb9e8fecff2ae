using System.Linq;
using System.Text.Json;
using Murmur.Dictionary;

namespace Murmur.Core;

public sealed record TranscriptRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;
    public double AudioSeconds { get; init; }
    public double ProcessingSeconds { get; init; }
    public string Text { get; init; } = string.Empty;
    public IReadOnlyList<AppliedCorrection> Corrections { get; init; } = [];

    // Optional transform provenance. Older transcript JSONL without these fields still loads.
    public TextTransformKind? TransformKind { get; init; }
    public string? TransformedText { get; init; }
    public string? TransformStatus { get; init; }
    public string? TransformError { get; init; }
    public string? TransformModel { get; init; }
    public string? TargetLanguage { get; init; }
    public TextTransformStyle? TransformStyle { get; init; }
}

public sealed class TranscriptStore
{
    private readonly string _path;
    private readonly List<TranscriptRecord> _records = [];
    private readonly object _sync = new();
    // Ids kept only in memory for the current app session ("Don't save"
    // privacy option). They are never written to the store file.
    private readonly HashSet<Guid> _sessionOnly = [];

    public TranscriptStore(string path)
    {
        _path = path;
        // Loading here runs before any handler can subscribe to Changed.
        Reload();
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DORVERENDictate",
        "transcripts.jsonl");

    /// <summary>
    /// Returns a copy, so callers can enumerate it while other threads change the store.
    /// </summary>
    public IReadOnlyList<TranscriptRecord> Records { get { lock (_sync) return _records.ToArray(); } }
    public event EventHandler? Changed;

    public void Reload()
    {
        lock (_sync)
        {
            _records.Clear();
            // Session-only ids exist only in memory, so a reload drops those records along with
            // their ids.
            _sessionOnly.Clear();
            if (File.Exists(_path))
            {
                foreach (var line in File.ReadLines(_path))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        if (JsonSerializer.Deserialize(line, TranscriptJsonContext.Default.TranscriptRecord) is { } record)
                        {
                            // A "Pending" or "Transforming" status only means an in-flight transform was
                            // interrupted when the app last exited - normalize it so the dot and UI
                            // never stick on a state that will never update.
                            _records.Add(record.TransformStatus is "Pending" or "Transforming"
                                ? record with { TransformStatus = "Cancelled", TransformError = "Interrupted when DORVEREN Dictate closed." }
                                : record);
                        }
                    }
                    catch (JsonException)
                    {
                        // Corrupt or unrelated lines are skipped, not fatal.
                    }
                }
            }

            // The file is appended oldest first; reversing gives the in-memory order of newest
            // first, which Add keeps by inserting at index 0.
            _records.Reverse();
        }
        // Raised after the lock is released, so handlers run without holding the store lock.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Add(TranscriptRecord record)
    {
        Add(record, persist: true);
    }

    /// <summary>
    /// Adds a record. When <paramref name="persist"/> is false the record lives
    /// only in this session's memory (privacy option) and never touches disk.
    /// </summary>
    public void Add(TranscriptRecord record, bool persist)
    {
        lock (_sync)
        {
            if (persist)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var json = JsonSerializer.Serialize(record, TranscriptJsonContext.Default.TranscriptRecord);
                // Only the new line is appended; the whole file is rewritten only by Update,
                // Remove and Clear.
                File.AppendAllText(_path, json + Environment.NewLine);
            }
            else
            {
                _sessionOnly.Add(record.Id);
            }

            _records.Insert(0, record);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool Update(TranscriptRecord record)
    {
        lock (_sync)
        {
            var index = _records.FindIndex(existing => existing.Id == record.Id);
            // An unknown id, such as one already removed, changes nothing, writes nothing and
            // raises no event.
            if (index < 0)
            {
                return false;
            }

            _records[index] = record;
            // Session-only ("Don't save" privacy option) records stay out of the
            // file: a later transform finishing inside the same session must not
            // resurrect a record id the user asked not to keep.
            if (!_sessionOnly.Contains(record.Id))
            {
                Rewrite();
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Remove(Guid id)
    {
        lock (_sync)
        {
            _records.RemoveAll(r => r.Id == id);
            _sessionOnly.Remove(id);
            Rewrite();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        lock (_sync)
        {
            _records.Clear();
            _sessionOnly.Clear();
            Rewrite();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<TranscriptRecord> Search(string query)
    {
        var trimmed = query.Trim();
        // An empty or whitespace-only query returns every record.
        if (trimmed.Length == 0) return Records;
        return [.. Records.Where(r =>
            r.Text.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ||
            (r.TransformedText?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ?? false))];
    }

    private void Rewrite()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Session-only records are left out, and the list is reversed back to oldest first so that
        // later appends in Add continue the file in the same order.
        var lines = _records.Where(record => !_sessionOnly.Contains(record.Id))
            .Reverse()
            .Select(r => JsonSerializer.Serialize(r, TranscriptJsonContext.Default.TranscriptRecord));
        File.WriteAllLines(_path, lines);
    }
}
