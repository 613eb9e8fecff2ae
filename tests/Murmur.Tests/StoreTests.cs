/*
 * Tests TranscriptStore, AppSettings, DataMigration and a few small abstractions against temporary
 * folders. Each store test writes through one instance and reads back through a new one. So the
 * assertions check what reached the file, not only what is held in memory.
 */
using Murmur.Abstractions;
using Murmur.Core;
using Murmur.Dictionary;

namespace Murmur.Tests;

public class StoreTests
{
    [Fact]
    public void TranscriptsPersistUnlessSessionOnly()
    {
        var path = Path.Combine(Wait.TempFolder(), "transcripts.jsonl");
        var store = new TranscriptStore(path);
        var kept = new TranscriptRecord { Text = "kept", Corrections = [new AppliedCorrection("open ai", "OpenAI")] };
        var hidden = new TranscriptRecord { Text = "hidden" };

        store.Add(kept);
        // persist: false keeps "hidden" only in this instance's list.
        store.Add(hidden, persist: false);
        // Update finds a record by the Id that the with-copy keeps, and rewrites the file for a
        // persisted record.
        store.Update(hidden with { TransformedText = "Hidden polished" });
        store.Update(kept with { TransformedText = "Kept polished" });

        // Records lists the newest first.
        Assert.Equal(["hidden", "kept"], store.Records.Select(r => r.Text));
        // Search trims the query, ignores case and also looks in the transformed text. An empty
        // query returns every record.
        Assert.Equal(["hidden"], store.Search(" HIDDEN POLISHED ").Select(r => r.Text));
        Assert.Equal(2, store.Search("").Count);
        var reloaded = new TranscriptStore(path);
        Assert.Equal("kept", Assert.Single(reloaded.Records).Text);
        Assert.Equal(kept.Corrections, reloaded.Records[0].Corrections);
        Assert.Equal("Kept polished", reloaded.Records[0].TransformedText);

        // Remove deletes the record from the file as well, and Update returns false once the
        // record is gone.
        store.Remove(kept.Id);
        Assert.Empty(new TranscriptStore(path).Records);
        Assert.False(store.Update(kept));
    }

    [Fact]
    public void AReloadCancelsTransformsLeftInFlight()
    {
        var path = Path.Combine(Wait.TempFolder(), "transcripts.jsonl");
        var store = new TranscriptStore(path);
        store.Add(new TranscriptRecord { Text = "a", TransformStatus = "Transforming" });
        store.Add(new TranscriptRecord { Text = "b", TransformStatus = "Completed" });
        // On reload, a line that is not JSON is skipped, and a record left Transforming comes back
        // as Cancelled.
        File.AppendAllText(path, "not json\n");

        store.Reload();

        Assert.Equal(["Completed", "Cancelled"], store.Records.Select(r => r.TransformStatus));
    }

    [Fact]
    public void SettingsRoundTripAndMissingFieldsKeepTheirDefaults()
    {
        var path = Path.Combine(Wait.TempFolder(), "settings.json");
        new AppSettings(path).Update(new SettingsData { PolishEnabled = true, TextProvider = "claude", PolishStyle = TextTransformStyle.Rewrite });

        var data = new AppSettings(path).Data;
        // StyleFor returns the stored style for Polish and the Preset default for Translate.
        Assert.Equal(("claude", TextTransformStyle.Rewrite, TextTransformStyle.Preset), (data.TextProvider, data.StyleFor(TextTransformKind.Polish), data.StyleFor(TextTransformKind.Translate)));
        Assert.True(data.PolishEnabled);

        // A file with only some fields fills in the rest with defaults, and an unreadable file
        // gives all defaults.
        File.WriteAllText(path, """{"PolishEnabled":true}""");
        Assert.Equal(new SettingsData { PolishEnabled = true }, new AppSettings(path).Data);
        File.WriteAllText(path, "{ not json");
        Assert.Equal(new SettingsData(), new AppSettings(path).Data);
    }
}

public class DataMigrationTests
{
    [Fact]
    public void LegacyDataMovesInWithoutReplacingCurrentData()
    {
        var root = Wait.TempFolder();
        var legacy = Directory.CreateDirectory(Path.Combine(root, AppIdentity.LegacyDataFolderName)).FullName;
        var current = Directory.CreateDirectory(Path.Combine(root, AppIdentity.DataFolderName)).FullName;
        File.WriteAllText(Path.Combine(legacy, "dictionary.txt"), "old");
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "old");
        File.WriteAllText(Path.Combine(current, "settings.json"), "current");
        Directory.CreateDirectory(Path.Combine(legacy, "models"));
        Directory.CreateDirectory(Path.Combine(current, "models"));

        // dictionary.txt exists only in the legacy folder, so it is brought over. settings.json
        // exists in both, so the current file stays and the legacy one is left where it is.
        Assert.Equal(["models", "dictionary.txt"], DataMigration.Run(root));

        Assert.Equal("old", File.ReadAllText(Path.Combine(current, "dictionary.txt")));
        Assert.Equal("current", File.ReadAllText(Path.Combine(current, "settings.json")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(legacy, "settings.json")));
    }
}

public class AbstractionTests
{
    [Fact]
    public void BindingsSkipUnsetKeysAndKeepTheFirstBinding()
    {
        // Key order is push-to-talk, Cursor command, polish, translate. The null key is skipped,
        // and polish, reusing key 1, loses to push-to-talk.
        Assert.Equal(new Dictionary<int, HotkeyTrigger> { [1] = HotkeyTrigger.Dictation, [3] = HotkeyTrigger.Translate },
            new HotkeyBindings(1, null, 1, 3).ToDictionary());
    }

    [Fact]
    public void TheWorkspaceIsTheFolderBeforeCursorInTheTitle()
    {
        var folder = Wait.TempFolder();

        // The folder in the title counts only when the title ends in Cursor and the folder exists.
        Assert.Equal(folder, CursorWindowTitle.TryParseWorkspaceFolder($"a.cs — {folder} — Cursor"));
        Assert.Null(CursorWindowTitle.TryParseWorkspaceFolder($"a.cs — {folder} — Notepad"));
        Assert.Null(CursorWindowTitle.TryParseWorkspaceFolder("Cursor"));
        Assert.Null(CursorWindowTitle.TryParseWorkspaceFolder("a.cs — no-such-folder-" + Guid.NewGuid() + " — Cursor"));
    }

    [Fact]
    public void OnlySustainedDigitalSilenceLooksBlocked()
    {
        var detector = new SilenceDetector();
        // The counts pin the rule: 24,000 zeros are not enough and one more sets it. A chunk with
        // any nonzero sample clears it, and 48,000 zeros after that do not set it again.
        detector.Observe(new float[24_000]);
        Assert.False(detector.IsBlocked);
        detector.Observe(new float[1]);
        Assert.True(detector.IsBlocked);
        detector.Observe([0f, 0.001f]);
        Assert.False(detector.IsBlocked);
        detector.Observe(new float[48_000]);
        Assert.False(detector.IsBlocked);
    }
}
