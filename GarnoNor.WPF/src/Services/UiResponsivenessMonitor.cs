/*
 * Runs a 5-second dispatcher timer at ContextIdle priority and times the gap between ticks with a
 * stopwatch. When a tick arrives at least 3 seconds late, it logs the delay with the current
 * diagnostic context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using GarnoNor.Core.Diagnostics;
using GarnoNor.Core.Interfaces;

namespace GarnoNor.WPF.Services;

/// <summary>
/// Detects UI-thread starvation by measuring how late a recurring dispatcher timer fires.
/// </summary>
public sealed class UiResponsivenessMonitor
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LagThreshold = TimeSpan.FromSeconds(3);

    private readonly IActivityLogService activityLog;
    private readonly DispatcherTimer timer;
    private readonly Stopwatch stopwatch = new();
    private bool started;

    public UiResponsivenessMonitor(IActivityLogService activityLog)
    {
        this.activityLog = activityLog;
        // ContextIdle makes ticks wait behind pending UI work, so a busy dispatcher shows up as a
        // late tick.
        timer = new DispatcherTimer(DispatcherPriority.ContextIdle);
    }

    public void Start()
    {
        // Without this guard, a second call would subscribe OnTick twice.
        if (started)
        {
            return;
        }

        started = true;
        timer.Interval = Interval;
        timer.Tick += OnTick;
        stopwatch.Restart();
        timer.Start();
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        var elapsed = stopwatch.Elapsed;
        stopwatch.Restart();

        // For example, a tick 8.2 s after the previous one gives 3.2 s of lag and is logged, while
        // 7.9 s gives 2.9 s and is skipped.
        var lag = elapsed - Interval;
        if (lag < LagThreshold)
        {
            return;
        }

        var context = new Dictionary<string, object?>(DiagnosticContext.Snapshot())
        {
            ["expected_interval_ms"] = (int)Interval.TotalMilliseconds,
            ["actual_interval_ms"] = (int)elapsed.TotalMilliseconds,
            ["lag_ms"] = (int)lag.TotalMilliseconds
        };
        await activityLog.LogAsync("ui", "UI thread responsiveness lag detected.", context);
    }
}
