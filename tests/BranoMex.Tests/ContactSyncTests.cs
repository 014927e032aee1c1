using BranoMex.Models;
using BranoMex.Services;

namespace BranoMex.Tests;

public class ContactSyncTests
{
    private static readonly DateTime Older = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime Newer = Older.AddHours(1);

    /// <summary>
    /// One call per contact keeps each case's list readable; DeletedUtc stays null unless a
    /// deletion is given.
    /// </summary>
    private static Contact C(string id, string name, DateTime modified, DateTime? deleted = null) =>
        new() { Id = id, Name = name, ModifiedUtc = modified, DeletedUtc = deleted };

    [Fact]
    public void MergeLetsTheNewerSideWinBothWaysAndKeepsEachIdOnce()
    {
        // Each id covers one case: 1 is newer locally, 2 is newer remotely, 3 and 4 exist on one
        // side only.
        var local = new List<Contact> { C("1", "local new", Newer), C("2", "local old", Older), C("3", "local only", Older) };
        var remote = new List<Contact> { C("1", "remote old", Older), C("2", "remote new", Newer), C("4", "remote only", Older) };

        var merged = ContactSync.Merge(local, remote);

        Assert.Equal(new[] { "1 local new", "2 remote new", "3 local only", "4 remote only" },
            merged.Select(c => c.Id + " " + c.Name).Order());
    }

    [Fact]
    public void MergeKeepsANewerDeletionOverAnOlderEditAndTreatsNullRemoteAsEmpty()
    {
        var local = new List<Contact> { C("1", "edited", Older), C("2", "kept", Older) };
        // The remote deletion is stamped later than the local edit, so it wins and id 1 is kept
        // with DeletedUtc set, not dropped; the count stays 2.
        var remote = new List<Contact> { C("1", "edited", Newer, deleted: Newer) };

        var merged = ContactSync.Merge(local, remote);
        Assert.NotNull(merged.Single(c => c.Id == "1").DeletedUtc);
        Assert.Equal(2, merged.Count);

        Assert.Equal(new[] { "1", "2" }, ContactSync.Merge(local, null).Select(c => c.Id).Order());
    }

    [Fact]
    public void DiffersOnlyWhenContactsOrFieldsDiffer()
    {
        var a = new List<Contact> { C("1", "one", Older), C("2", "two", Older) };
        // List order does not count, but a changed timestamp, a missing contact or a changed id
        // does.
        Assert.False(ContactSync.Differs(a, new List<Contact> { C("2", "two", Older), C("1", "one", Older) }));
        Assert.True(ContactSync.Differs(a, new List<Contact> { C("1", "one", Older), C("2", "two", Newer) }));
        Assert.True(ContactSync.Differs(a, new List<Contact> { C("1", "one", Older) }));
        Assert.True(ContactSync.Differs(a, new List<Contact> { C("1", "one", Older), C("3", "two", Older) }));
    }
}
