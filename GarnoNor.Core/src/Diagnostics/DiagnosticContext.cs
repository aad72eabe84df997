/*
 * Keeps process-wide diagnostic state for logs and error reports: a short session id, uptime, the
 * last page shown, a rolling list of recent actions and an operation scope that follows async
 * calls. BeginOperation sets the current operation and records its name as an action. Disposing
 * the returned scope restores the operation that came before it, so scopes nest. Snapshot reads
 * all of this under one lock and returns a dictionary of plain values.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace GarnoNor.Core.Diagnostics;

public static class DiagnosticContext
{
    private static readonly Stopwatch Uptime = Stopwatch.StartNew();
    /// <summary>
    /// AsyncLocal gives each async flow its own operation, so concurrent operations keep separate
    /// ids. A value set inside a child task does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<OperationState?> Operation = new();
    private static readonly object StateLock = new();
    private static readonly Queue<ActionEntry> RecentActions = [];
    private static string? currentPage;
    private static string? lastAction;
    private static DateTimeOffset? lastActionAt;

    public static string SessionId { get; } = Guid.NewGuid().ToString("N")[..12];
    public static long UptimeMilliseconds => Uptime.ElapsedMilliseconds;
    public static string? CurrentOperationId => Operation.Value?.Id;
    public static string? CurrentOperationName => Operation.Value?.Name;
    public static bool VerboseNetworkLogging { get; set; }

    public static IDisposable BeginOperation(string name, string? correlationKey = null)
    {
        var previous = Operation.Value;
        // A correlation key gives a repeatable id, so the same key always maps to the same op_ id,
        // even across sessions. Without a key, a random 10-character id is used.
        var token = string.IsNullOrWhiteSpace(correlationKey)
            ? Guid.NewGuid().ToString("N")[..10]
            : StableToken(correlationKey);
        Operation.Value = new OperationState("op_" + token, name);
        RecordAction(name);
        return new Scope(previous);
    }

    public static void SetCurrentPage(string page)
    {
        lock (StateLock)
        {
            currentPage = page;
        }
    }

    public static void RecordAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        lock (StateLock)
        {
            lastAction = action.Trim();
            lastActionAt = DateTimeOffset.Now;
            RecentActions.Enqueue(new ActionEntry(lastActionAt.Value, lastAction));
            // Keeps only the 30 newest actions, dropping the oldest first.
            while (RecentActions.Count > 30)
            {
                RecentActions.Dequeue();
            }
        }
    }

    public static IReadOnlyDictionary<string, object?> Snapshot()
    {
        lock (StateLock)
        {
            return new Dictionary<string, object?>
            {
                ["current_page"] = currentPage,
                ["last_action"] = lastAction,
                ["last_action_at"] = lastActionAt?.ToString("O"),
                ["recent_actions"] = RecentActions
                    .Select(item => new { at = item.At.ToString("O"), action = item.Action })
                    .ToArray(),
                ["active_operation"] = CurrentOperationName,
                ["operation_id"] = CurrentOperationId,
                ["uptime_ms"] = UptimeMilliseconds
            };
        }
    }

    private static string StableToken(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..10].ToLowerInvariant();
    }

    private sealed record OperationState(string Id, string Name);

    private sealed record ActionEntry(DateTimeOffset At, string Action);

    private sealed class Scope : IDisposable
    {
        private OperationState? previous;
        private bool disposed;

        public Scope(OperationState? previous)
        {
            this.previous = previous;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // Restores the operation that was current when this scope was created rather than
            // clearing it, which keeps outer scopes intact. Disposing the scope a second time does
            // nothing.
            Operation.Value = previous;
        }
    }
}
