/*
 * Stores section download plans in the local database and works them off in the background.
 * ScheduleSectionAsync gathers the section's downloadable files, asks ScheduleDownloadWindow for a
 * time span and saves a pending plan; Start launches one loop that every 30 seconds reads all
 * plans and runs each due one in turn. A run downloads the files not yet tried, saving the plan
 * before each file so the database and the Changed event follow its progress, and ends it as
 * completed, failed or expired.
 */
using System.Windows;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.Infrastructure.Data;
using GarnoNor.Infrastructure.Media;
using GarnoNor.WPF.Views;

namespace GarnoNor.WPF.Services;

/// <summary>
/// A section's download planned for a time window, kept in LocalDatabase.
/// </summary>
public sealed class ScheduledDownloadPlan
{
    /// <summary>
    /// A 32-digit hex key under which SetAsync stores the plan, so saving the same object again
    /// overwrites its record.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public long CourseId { get; set; }
    public string CourseTitle { get; set; } = string.Empty;
    public string SectionTitle { get; set; } = string.Empty;
    public string Quality { get; set; } = "1080p";
    public List<DownloadRequest> Files { get; set; } = [];
    /// <summary>
    /// Lessons already tried, whether they succeeded or failed, so a run resumed at a later check
    /// skips them.
    /// </summary>
    public List<long> DoneLessonIds { get; set; } = [];
    public DateTimeOffset StartAt { get; set; }
    public DateTimeOffset EndAt { get; set; }
    public string Status { get; set; } = "pending";
    public string Message { get; set; } = string.Empty;
    public string? CurrentFileTitle { get; set; }
    public int TotalFiles => Files.Count;
    public int CompletedFiles { get; set; }
    public int FailedFiles { get; set; }
}

/// <summary>
/// Plans a section's download in ScheduleDownloadWindow and, between StartAt and EndAt, downloads
/// its files one after another through DownloadRecoveryCoordinator.
/// </summary>
public sealed class ScheduledDownloadService(IDownloadService downloads, LocalDatabase database, AppSessionContext session)
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    private int started;

    public event EventHandler? Changed;

    public async Task<IReadOnlyList<ScheduledDownloadPlan>> GetPlansAsync() =>
        (await database.ListAsync<ScheduledDownloadPlan>(LocalDatabase.ScheduledDownloads)).OrderByDescending(plan => plan.StartAt).ToList();

    /// <summary>
    /// False when the user cancels the window or the section has nothing to download.
    /// </summary>
    public async Task<bool> ScheduleSectionAsync(CourseDetail course, CourseSection section, string quality)
    {
        var files = section.Videos
            .Where(file => file.Accessible && !string.Equals(file.FileType, "text", StringComparison.OrdinalIgnoreCase))
            .Select(file => new DownloadRequest(file.Id, course.Id, quality, file.Title, course.Title, course.CoverUrl, file.FileType))
            .ToList();
        // An empty section throws before any window opens.
        if (files.Count == 0) throw new InvalidOperationException("این بخش فایل قابل دانلودی ندارد.");
        var window = new ScheduleDownloadWindow(section.Title, files.Count) { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() != true) return false;
        await SaveAsync(new ScheduledDownloadPlan
        {
            CourseId = course.Id,
            CourseTitle = course.Title,
            SectionTitle = section.Title,
            Quality = quality,
            Files = files,
            StartAt = window.StartAt,
            EndAt = window.EndAt
        });
        return true;
    }

    public void Start()
    {
        // Only the first call starts the loop, even when callers race.
        if (Interlocked.Exchange(ref started, 1) == 1) return;
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(CheckInterval);
        do
        {
            try
            {
                // Plans run one after another, latest StartAt first, and a running plan holds the
                // loop until it returns.
                foreach (var plan in await GetPlansAsync())
                {
                    await RunPlanAsync(plan);
                }
            }
            catch (Exception)
            {
                // A plan that cannot be read or saved now is tried on the next check.
            }
        }
        while (await timer.WaitForNextTickAsync());
    }

    private async Task RunPlanAsync(ScheduledDownloadPlan plan)
    {
        // A pending or running plan whose StartAt has come goes on; a running one resumes at its
        // next untried file.
        if (plan.Status is "completed" or "expired" or "failed" || DateTimeOffset.Now < plan.StartAt) return;
        if (DateTimeOffset.Now >= plan.EndAt)
        {
            plan.Status = "expired";
            plan.Message = "بازه دانلود پیش از پایان همه فایل‌ها تمام شد.";
            await SaveAsync(plan);
            return;
        }

        // The hub needs the account: a due plan waits for sign-in.
        if (session.User is null) return;
        // This status reaches the database with the save before the first file.
        plan.Status = "running";
        // The timer's span stays under its limit (about 24 days here); a longer window goes on at the next check.
        using var window = new CancellationTokenSource(TimeSpan.FromMilliseconds(Math.Min((plan.EndAt - DateTimeOffset.Now).TotalMilliseconds, int.MaxValue)));
        foreach (var file in plan.Files.Where(file => !plan.DoneLessonIds.Contains(file.LessonId)))
        {
            plan.CurrentFileTitle = file.Title;
            await SaveAsync(plan);
            try
            {
                await DownloadRecoveryCoordinator.StartAsync(downloads, file, new Progress<DownloadProgress>(), window.Token);
                plan.CompletedFiles++;
            }
            catch (OperationCanceledException) when (window.IsCancellationRequested && DateTimeOffset.Now < plan.EndAt)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation, including the window truly ending, closes the plan as
                // expired.
                plan.Status = "expired";
                plan.Message = "بازه دانلود پیش از پایان همه فایل‌ها تمام شد.";
                await SaveAsync(plan);
                return;
            }
            catch (Exception exception)
            {
                // The failed file is still marked done below, so it is not retried and the plan
                // ends as failed with the last error as its message.
                plan.FailedFiles++;
                plan.Message = exception.Message;
            }

            plan.DoneLessonIds.Add(file.LessonId);
        }

        plan.CurrentFileTitle = null;
        plan.Status = plan.FailedFiles > 0 ? "failed" : "completed";
        if (plan.FailedFiles == 0) plan.Message = "همه فایل‌های بخش دانلود شد.";
        await SaveAsync(plan);
    }

    private async Task SaveAsync(ScheduledDownloadPlan plan)
    {
        await database.SetAsync(LocalDatabase.ScheduledDownloads, plan.Id, plan);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
