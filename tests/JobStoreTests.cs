/*
 * Exercises JobStore against a real folder per test. Jobs are staged from an NZB stream and
 * appended, then changed, and each test proves a change reached disk by building a fresh JobStore
 * on the same root and reading it back. Import pairs Stage with Append in the order the program
 * uses, and Reloaded returns the reloaded titles in stored order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace AlnoTec.Tests;

// The download queue as the program drives it: ImportStream stages then appends, the Downloads
// page reorders, pauses and removes, and SaveStatus writes each state change.
public sealed class JobStoreTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "alnotec-queue-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    /// <summary>
    /// Builds a one-file NZB whose segments carry the given numbers in the given order;
    /// EngineRuleTests reuses it for its gap and order cases.
    /// </summary>
    internal static string Nzb(string name, params int[] numbers) =>
        "<?xml version=\"1.0\"?><nzb xmlns=\"http://www.newzbin.com/DTD/2003/nzb\"><file subject=\"&quot;" + name
        + "&quot; yEnc\"><groups><group>alt.binaries.test</group></groups><segments>"
        + string.Concat(numbers.Select(n => "<segment bytes=\"100\" number=\"" + n + "\">" + name + "." + n + "@test</segment>"))
        + "</segments></file></nzb>";

    private Job Import(JobStore store, string title, string? nzb = null)
    {
        var job = store.Stage(title, new MemoryStream(Encoding.UTF8.GetBytes(nzb ?? Nzb(title + ".bin", 1, 2))));
        store.Append(job);
        return job;
    }

    private string[] Reloaded() => new JobStore(root).Jobs.Select(j => j.Title).ToArray();

    [Fact]
    public void AnNzbIsStagedWhileAnInvalidOneIsRefusedAndLeavesNothing()
    {
        var store = new JobStore(root);
        // The bell character in the title is dropped, so the reloaded title is Show One.
        var job = Import(store, "Show\u0007 One", Nzb("show.bin", 1));
        Assert.True(File.Exists(store.Manifest(job)));
        // Segments 1 and 3 leave a gap, so Stage throws and leaves nothing behind; the only
        // directory under root is the first job's.
        Assert.Throws<InvalidDataException>(() => store.Stage("Bad", new MemoryStream(Encoding.UTF8.GetBytes(Nzb("bad.bin", 1, 3)))));
        Assert.Single(Directory.GetDirectories(root));
        var loaded = new JobStore(root).Jobs.Single();
        Assert.Equal((job.Id, "Show One", "Queued"), (loaded.Id, loaded.Title, loaded.State));
    }

    [Fact]
    public void TheOrderSetByMovePriorityAndMoveToEndSurvivesAReload()
    {
        var store = new JobStore(root);
        Job a = Import(store, "a"), b = Import(store, "b"), c = Import(store, "c");
        Assert.False(store.MovePriority(a, b, false)); // already just before its target
        // From a, b, c, moving c before a gives c, a, b and returns true; MoveToEnd(a) then gives
        // c, b, a.
        Assert.True(store.MovePriority(c, a, false));
        store.MoveToEnd(a);
        Assert.Equal(new[] { "c", "b", "a" }, Reloaded());
    }

    [Fact]
    public void ThePauseSurvivesAReloadAndResumingSavesTheEntryRequeuedWhilePaused()
    {
        var store = new JobStore(root);
        var job = Import(store, "a");
        // A job saved as Running when the queue is paused reloads as Queued, and after resuming
        // the reloaded state must still be Queued rather than Running.
        job.State = "Running"; store.Save(job);
        store.SetPaused(true);
        var paused = new JobStore(root);
        Assert.True(paused.IsPaused);
        Assert.Equal("Queued", paused.Jobs.Single().State);
        paused.SetPaused(false);
        var resumed = new JobStore(root);
        Assert.False(resumed.IsPaused);
        Assert.Equal("Queued", resumed.Jobs.Single().State);
    }

    [Fact]
    public void RemoveDeletesTheEntryAndTheLastRemovalTheOrder()
    {
        var store = new JobStore(root);
        Job a = Import(store, "a"), b = Import(store, "b");
        store.Remove(a);
        Assert.False(Directory.Exists(Path.Combine(root, a.Id)));
        Assert.Equal(new[] { "b" }, Reloaded());
        store.Remove(b);
        // Removing the last job leaves root with no entries at all, not even the order.
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Theory]
    [InlineData("Pausing", "", "Queued")]
    [InlineData("Running", "", "Interrupted")]
    [InlineData("Running", "/downloads/a", "Needs attention")]
    [InlineData("Removing", "", null)]
    public void AnEntryLeftMidWayIsTurnedAtLoad(string state, string output, string? expected)
    {
        var store = new JobStore(root);
        var job = Import(store, "a");
        job.Output = output;
        // Removing is reached only through MarkRemoving; the other states are saved directly.
        if (state == "Removing") store.MarkRemoving(job); else { job.State = state; store.Save(job); }
        var loaded = new JobStore(root).Jobs.SingleOrDefault();
        // Per case: Pausing reloads as Queued, Running with no output as Interrupted, Running with
        // an output folder as Needs attention, and a Removing entry is deleted at load, so neither
        // the job nor its directory remains.
        Assert.Equal(expected, loaded?.State);
        Assert.Equal(expected != null, Directory.Exists(Path.Combine(root, job.Id)));
    }
}
