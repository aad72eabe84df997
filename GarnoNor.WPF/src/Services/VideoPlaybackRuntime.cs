/*
 * Holds one LibVLC engine for the application, created lazily. The first call to GetEngineAsync or
 * StartWarmup starts creation on the thread pool, and every later caller shares the same task.
 * Creation logs its elapsed time and engine details, or the failure, to the activity log without
 * awaiting the log. Dispose marks the object disposed and releases the engine now, or as soon as
 * creation finishes; after that GetEngineAsync throws.
 */
using System.Diagnostics;
using LibVLCSharp.Shared;
using GarnoNor.Core.Interfaces;

namespace GarnoNor.WPF.Services;

/// <summary>
/// Creates the shared LibVLC engine once, in the background, and logs how long the warmup took.
/// </summary>
public sealed class VideoPlaybackRuntime : IDisposable
{
    private readonly IActivityLogService activityLog;
    private readonly Lazy<Task<LibVLC>> engineTask;
    /// <summary>
    /// 0 while live and 1 after Dispose. It is an int so Interlocked and Volatile can operate on
    /// it.
    /// </summary>
    private int disposed;

    public VideoPlaybackRuntime(IActivityLogService activityLog)
    {
        this.activityLog = activityLog;
        // ExecutionAndPublication runs CreateEngineAsync at most once, even when the first calls
        // are concurrent. A faulted task is cached too, so a failed warmup is never retried.
        engineTask = new(CreateEngineAsync, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public Task<LibVLC> GetEngineAsync()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        return engineTask.Value;
    }

    public void StartWarmup()
    {
        // Fire-and-forget; Observe keeps a failed warmup from surfacing as an unobserved task
        // exception.
        Observe(GetEngineAsync());
    }

    public void Dispose()
    {
        // Exchange lets only the first Dispose call proceed. If the engine was never requested,
        // there is nothing to release.
        if (Interlocked.Exchange(ref disposed, 1) != 0 || !engineTask.IsValueCreated)
        {
            return;
        }

        var task = engineTask.Value;
        if (task.IsCompletedSuccessfully)
        {
            task.Result.Dispose();
            return;
        }

        // The engine is still being created, so it is disposed once creation completes. A faulted
        // creation leaves nothing to dispose.
        _ = task.ContinueWith(
            completed => completed.Result.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);
    }

    private async Task<LibVLC> CreateEngineAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var engine = await Task.Run(() =>
            {
                // Core.Initialize and the engine constructor run inside Task.Run, so a caller such
                // as the UI thread is not blocked while native libraries load.
                LibVLCSharp.Shared.Core.Initialize();
                return new LibVLC(
                    "--network-caching=1400",
                    "--http-reconnect",
                    "--clock-jitter=0",
                    "--clock-synchro=0");
            }).ConfigureAwait(false);
            stopwatch.Stop();
            // The log call is not awaited, so the engine is returned even if logging fails.
            Observe(activityLog.LogAsync("playback", "Primary video engine warmed up.", new Dictionary<string, object?>
            {
                ["elapsed_ms"] = stopwatch.ElapsedMilliseconds,
                ["libvlc_version"] = engine.Version,
                ["libvlc_changeset"] = engine.Changeset,
                ["hardware_decoding_mode"] = "libvlc_default_auto",
                ["network_caching_ms"] = 1400,
            }));
            return engine;
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            Observe(activityLog.LogAsync("playback", "Primary video engine warmup failed.", new Dictionary<string, object?>
            {
                ["elapsed_ms"] = stopwatch.ElapsedMilliseconds,
                ["error"] = exception.Message,
            }));
            // Rethrowing faults the cached task, so every awaiter of GetEngineAsync sees the same
            // exception.
            throw;
        }
    }

    /// <summary>
    /// Reading Exception on a faulted task marks it observed. The continuation runs only on faults,
    /// so successful tasks are left as they are.
    /// </summary>
    private static void Observe(Task task) => task.ContinueWith(
        completed => completed.Exception,
        TaskContinuationOptions.OnlyOnFaulted);
}
