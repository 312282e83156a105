/*
 * Tests the safety layer's on-disk stores: the append-only JSONL Journal, SnapshotStore with one
 * JSON file per snapshot, and RestartTracker. Each test reopens the files through a new instance
 * to check that state survives and that damaged data is skipped or renamed aside.
 */
using System.Text.Json;
using Tweaker.Core;
using Tweaker.Core.Model;
using Tweaker.Core.Safety;

namespace Tweaker.Tests;

public sealed class SafetyTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-safety-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void JournalTailIsOldestFirstAcrossReopenAndSkipsDamagedLines()
    {
        var path = Path.Combine(_dir, "journal.jsonl");
        var journal = new Journal(path);
        for (var i = 0; i < 4; i++) journal.Append(new JournalEntry { Operation = "op" + i });
        // A garbage line sits between op3 and last. ReadTail(3) must skip it and return the last
        // three good entries oldest first, and entries that never set Success read as true.
        File.AppendAllText(path, "{not json\n");
        journal.Append(new JournalEntry { Operation = "last", Success = false });

        var tail = new Journal(path).ReadTail(3);

        Assert.Equal(["op2", "op3", "last"], tail.Select(e => e.Operation));
        Assert.Equal([true, true, false], tail.Select(e => e.Success));
    }

    [Fact]
    public void SnapshotEntriesStayActiveUntilRevertedAndADamagedFileIsKeptAside()
    {
        var dir = Path.Combine(_dir, "snapshots");
        var store = new SnapshotStore(dir);
        var snapshot = store.Create("label");
        var action = new RegistryAction { Hive = "HKCU", Key = "K", Name = "v", Kind = RegKind.Dword, Value = JsonSerializer.SerializeToElement(1) };
        foreach (var id in new[] { "a", "b" })
            store.Add(snapshot.Id, new SnapshotEntry { TweakId = id, Action = action, Description = id, Before = ActionState.Absent, After = new(true, "DWORD", "1") });
        // Reverting entry 0 ("a") leaves only "b" active, so the snapshot is not yet fully
        // reverted.
        store.MarkReverted(snapshot.Id, 0);
        File.WriteAllText(Path.Combine(dir, "broken.json"), "{ \"Id\": ");
        // This file is valid JSON, but its action lacks the kind that selects its type; it still
        // counts as damaged and is renamed aside like the truncated file.
        File.WriteAllText(Path.Combine(dir, "nokind.json"), "{\"Id\":\"nokind\",\"Entries\":[{\"Action\":{\"Hive\":\"HKCU\"}}]}");

        var reopened = new SnapshotStore(dir);

        var (owner, entry) = Assert.Single(reopened.ActiveEntries());
        Assert.Equal("b", entry.TweakId);
        // Both sides are serialised as TweakAction, so the check compares the full polymorphic
        // form of the stored action.
        Assert.Equal(JsonSerializer.Serialize<TweakAction>(action, Json.Options), JsonSerializer.Serialize(entry.Action, Json.Options));
        Assert.False(owner.FullyReverted);
        Assert.Single(Directory.GetFiles(dir, "broken.json.damaged-*"));
        Assert.Single(Directory.GetFiles(dir, "nokind.json.damaged-*"));
        reopened.MarkReverted(snapshot.Id, 1);
        // After the last entry is reverted through the reopened store, the first store instance
        // sees the whole snapshot as fully reverted.
        Assert.True(Assert.Single(store.All()).FullyReverted);
    }

    [Fact]
    public void RestartEntriesClearOnceWindowsHasRestartedAndAnUndoCancelsItsApply()
    {
        var path = Path.Combine(_dir, "restart.json");
        // The old entry is dated long before the last Windows start, so the tracker no longer
        // reports it as pending.
        File.WriteAllText(path, JsonSerializer.Serialize(
            new[] { new PendingRestart { TweakId = "old", Name = "Old", At = DateTimeOffset.Now.AddYears(-30) } }, Json.Options));
        var tracker = new RestartTracker(path);
        tracker.Add("new", "New", undo: false);
        tracker.Add("gone", "Gone", undo: false);
        // The undo cancels the earlier apply of "gone", so only "New" remains, and a fresh tracker
        // reads the same list from disk.
        tracker.Add("gone", "Gone", undo: true);

        Assert.False(tracker.IsPending("old"));
        Assert.Equal(["New"], new RestartTracker(path).Pending().Select(p => p.Name));
    }
}
