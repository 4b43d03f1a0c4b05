/*
 * Checks the on-disk recovery journal of a state record: appending, undo and redo targets,
 * branching after stepping back, recovery of closed sessions, trimming to MaximumEntries and
 * refusal of edited entry files. Each test runs in its own temporary root, which is deleted
 * afterwards, and closes every journal it opens.
 */
using PelbeTor.DesktopUi;
using Xunit;

namespace PelbeTor.Prime.Tests;

public class RecoveryJournalTests
{
    public sealed record State(string Text);

    /// <summary>
    /// Gives each test a fresh root and deletes it even when the test fails.
    /// </summary>
    static async Task InRoot(Func<string, Task> test)
    {
        string root = Path.Combine(Path.GetTempPath(), "journal-" + Guid.NewGuid().ToString("N"));
        try { await test(root); } finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }

    [Fact]
    public Task History_moves_back_and_forth_keeps_branches_and_offers_only_closed_sessions() => InRoot(async root =>
    {
        var journal = RecoveryJournal<State>.Open(root, "prime", PrimeJson.Options);
        var a = await journal.AppendAsync(new("a"), "before-operation");
        // Appending a state equal to the current one returns the existing entry instead of adding
        // a new one.
        Assert.Same(a, await journal.AppendAsync(new("a"), "autosave"));
        var b = await journal.AppendAsync(new("b"), "after-operation");
        Assert.Equal(a.Id, journal.UndoTarget?.Id);
        Assert.Null(journal.RedoTarget);
        // Selecting a steps back, so b becomes the redo target.
        await journal.SelectAsync(a.Id);
        Assert.Equal(b.Id, journal.RedoTarget?.Id);
        // Appending after stepping back keeps b as a branch: all three entries stay in order, and
        // the undo target of c is a, the entry it was made from.
        var c = await journal.AppendAsync(new("c"), "working-copy");
        Assert.Equal([a.Id, b.Id, c.Id], journal.Entries.Select(e => e.Id));
        Assert.Equal(a.Id, journal.UndoTarget?.Id);
        Assert.Equal("b", journal.Read(b.Id).Text);
        // The open session does not offer itself for recovery.
        Assert.Empty(RecoveryJournal<State>.FindRecent(root, "prime", PrimeJson.Options));
        await journal.CloseAsync();

        var next = RecoveryJournal<State>.Open(root, "prime", PrimeJson.Options);
        // Once the first session is closed, opening a new one finds it and offers its last state,
        // c.
        var earlier = Assert.Single(RecoveryJournal<State>.FindRecent(root, "prime", PrimeJson.Options));
        Assert.Equal(("c", c.Id), (earlier.State.Text, earlier.Entry.Id));
        await next.CloseAsync();
        // After both sessions close, a single session directory remains under prime.
        Assert.Single(Directory.GetDirectories(Path.Combine(root, "prime")));
    });

    [Fact]
    public Task Oldest_revisions_are_dropped_with_undo_relinked_and_a_changed_file_is_refused() => InRoot(async root =>
    {
        var journal = RecoveryJournal<State>.Open(root, "prime", PrimeJson.Options);
        var first = await journal.AppendAsync(new("0"), "autosave");
        // One more append than MaximumEntries drops the oldest entry; the count stays at the limit
        // and the new first entry loses its parent.
        for (int i = 1; i <= RecoveryJournal<State>.MaximumEntries; i++) await journal.AppendAsync(new(i.ToString()), "autosave");
        Assert.Equal(RecoveryJournal<State>.MaximumEntries, journal.Entries.Count);
        Assert.DoesNotContain(journal.Entries, e => e.Id == first.Id);
        Assert.Null(journal.Entries[0].ParentId);
        var last = journal.Entries[^1];
        Assert.Equal(journal.Entries[^2].Id, journal.UndoTarget?.Id);
        string file = Directory.GetFiles(Directory.GetDirectories(Path.Combine(root, "prime"))[0], last.Id + ".json").Single();
        // Rewriting an entry file with other content makes Read throw InvalidDataException instead
        // of returning the edited state.
        File.WriteAllText(file, "{\"Text\":\"edited\"}");
        Assert.Throws<InvalidDataException>(() => journal.Read(last.Id));
        await journal.CloseAsync();
    });
}
