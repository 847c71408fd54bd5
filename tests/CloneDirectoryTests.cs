/*
 * Tests of CloneDirectory.CloneDirAsync, which copies a folder tree and reports through a callback
 * taking a state, a message, a total and a processed count. They check the exact report sequence
 * for a small tree, and the single error report and false result for a missing source. They also
 * check that a clone started on a thread whose synchronization context runs posted callbacks only
 * from its own queue still finishes.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DirectoryClone;
using xLab.Enums;
using Xunit;

public class CloneDirectoryTests
{
    /// <summary>
    /// A random path under the temp folder that is not created here, so it can also serve as a
    /// missing source.
    /// </summary>
    static string TempDir() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    [Fact]
    public async Task Clones_a_nested_tree_reporting_each_file_once()
    {
        var source = TempDir();
        var dest = TempDir();
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
        File.WriteAllText(Path.Combine(source, "sub", "c.txt"), "c");
        var reports = new List<(State, string, long, long)>();

        Assert.True(await CloneDirectory.CloneDirAsync(source, dest, (s, m, t, p) => reports.Add((s, m, t, p))));

        // First a report of the total before any file is processed, then one Progress report per
        // file counting 1 to 3, then Done; five in all, so the sub folder gets no report of its
        // own.
        Assert.Equal((State.DataReceived, "Total Files to copy 3", 3L, 0L), reports[0]);
        Assert.Equal(new[] { (State.Progress, 3L, 1L), (State.Progress, 3L, 2L), (State.Progress, 3L, 3L) },
                     reports.Skip(1).Take(3).Select(r => (r.Item1, r.Item3, r.Item4)));
        Assert.Equal((State.Done, "Completed", 3L, 3L), reports[4]);
        Assert.Equal(5, reports.Count);
        Assert.Equal("c", File.ReadAllText(Path.Combine(dest, "sub", "c.txt")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "a.txt")));
    }

    [Fact]
    public async Task Missing_source_reports_an_error_and_fails()
    {
        var reports = new List<(State, long, long)>();

        Assert.False(await CloneDirectory.CloneDirAsync(TempDir(), TempDir(), (s, m, t, p) => reports.Add((s, t, p))));

        // Exactly one report, an Error with both counts 0.
        Assert.Equal(new[] { (State.Error, 0L, 0L) }, reports);
    }

    /// <summary>
    /// Posted callbacks run only when the test thread takes them from Queue, so nothing continues
    /// on another thread.
    /// </summary>
    class OneThreadContext : SynchronizationContext
    {
        public readonly BlockingCollection<(SendOrPostCallback, object)> Queue = new();
        public override void Post(SendOrPostCallback d, object state) => Queue.Add((d, state));
    }

    [Fact]
    public void Clone_started_on_a_single_threaded_context_finishes()
    {
        var source = TempDir();
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
        var context = new OneThreadContext();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(context);
            // A null callback shows reports are optional, and completion is signalled on the
            // default scheduler so ending the queue does not itself wait on this thread's context.
            CloneDirectory.CloneDirAsync(source, TempDir(), null).ContinueWith(t => context.Queue.CompleteAdding(), TaskScheduler.Default);
            // The thread runs posted continuations until CompleteAdding ends the loop.
            foreach (var (d, state) in context.Queue.GetConsumingEnumerable())
                d(state);
        }) { IsBackground = true };

        thread.Start();
        // If the clone never finishes, the queue is never completed and the join fails after 10
        // seconds; being a background thread, it does not keep the test process alive.
        Assert.True(thread.Join(10000));
    }
}
