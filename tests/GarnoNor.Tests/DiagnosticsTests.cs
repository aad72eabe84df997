/*
 * Checks the ambient state in DiagnosticContext. Operation scopes nest and are restored on
 * dispose, and a key maps to the same operation id across scopes. The list of recent actions keeps
 * 30 entries, and Observe passes on faults but not cancellations.
 */
using GarnoNor.Core.Diagnostics;

namespace GarnoNor.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void OperationIdIsStablePerKeyAndRestoredOnDispose()
    {
        string first;
        using (DiagnosticContext.BeginOperation("download", "lesson-5"))
        {
            first = DiagnosticContext.CurrentOperationId!;
            // An operation without a key gets a new id, and disposing it restores the outer id.
            using (DiagnosticContext.BeginOperation("inner"))
            {
                Assert.NotEqual(first, DiagnosticContext.CurrentOperationId);
            }

            Assert.Equal(first, DiagnosticContext.CurrentOperationId);
        }

        Assert.Null(DiagnosticContext.CurrentOperationId);
        // The same key, "lesson-5", in a later scope yields the id first seen, in the form op_
        // followed by ten hex digits.
        using (DiagnosticContext.BeginOperation("again", "lesson-5"))
        {
            Assert.Equal(first, DiagnosticContext.CurrentOperationId);
            Assert.Matches("^op_[0-9a-f]{10}$", first);
        }
    }

    [Fact]
    public void RecentActionsAreCappedAtThirtyAndSnapshotCarriesState()
    {
        DiagnosticContext.SetCurrentPage("Downloads");
        for (var index = 0; index < 40; index++)
        {
            DiagnosticContext.RecordAction("action " + index);
        }

        using (DiagnosticContext.BeginOperation("snapshot-op"))
        {
            var snapshot = DiagnosticContext.Snapshot();
            Assert.Equal("Downloads", snapshot["current_page"]);
            // Beginning an operation also makes it the last action, so 40 recorded actions plus
            // this one still leave 30 recent entries.
            Assert.Equal("snapshot-op", snapshot["last_action"]);
            Assert.Equal("snapshot-op", snapshot["active_operation"]);
            Assert.Equal(30, ((Array)snapshot["recent_actions"]!).Length);
        }
    }

    [Fact]
    public async Task ObserveHandsFaultsToTheHandlerButNotCancellations()
    {
        var faulted = new TaskCompletionSource<Exception>();
        Task.FromException(new InvalidOperationException("boom")).Observe(faulted.SetResult);
        Assert.Equal("boom", (await faulted.Task.WaitAsync(TimeSpan.FromSeconds(5))).Message);

        var called = false;
        Task.FromCanceled(new CancellationToken(true)).Observe(_ => called = true);
        // The short wait gives a handler time to run, and Observe must not call it for a cancelled
        // task.
        await Task.Delay(50);
        Assert.False(called);
    }
}
