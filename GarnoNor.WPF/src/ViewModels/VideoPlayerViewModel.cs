/*
 * Sets up one LibVLC player for the lesson in the given context. LoadAsync picks offline playback
 * when the context prefers it and the download is complete, present on disk and validated recently
 * enough, reading it through a decrypting stream; otherwise it asks the hub for playback, which
 * may turn out to be text and end there. The player waits for the surface handle from the view,
 * and Dispose releases player, media and stream.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.WPF.Services;
using LibVLCSharp.Shared;

namespace GarnoNor.WPF.ViewModels;

/// <summary>
/// Plays one lesson on the shared LibVLC engine: offline from the decrypted download when asked
/// and still allowed, otherwise online from the hub; a text lesson shows its content.
/// </summary>
public partial class VideoPlayerViewModel(
    VideoPlaybackRuntime runtime,
    IApiService api,
    IDownloadService downloads,
    IEncryptionService encryption,
    IDeviceService device,
    NavigationService navigation) : PageViewModel
{
    /// <summary>
    /// Continuations run asynchronously, so LoadAsync does not resume inside the view's
    /// AttachSurface call; a later handle is ignored by TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<IntPtr> surface = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private MediaPlayer? player;
    private Media? media;
    private Stream? offlineStream;
    private bool disposed;
    [ObservableProperty] private VideoPlayerContext? context;
    [ObservableProperty] private string? textContent;
    [ObservableProperty] private bool showThumbnail = true;
    [ObservableProperty] private bool isOffline;

    public override string Title => Context?.File.Title ?? "پخش جلسه";
    public override string Description => string.Join(" · ", new[] { Context?.CourseTitle, Context?.SectionTitle }.Where(part => !string.IsNullOrWhiteSpace(part)));
    public ObservableCollection<CourseFile> Playlist { get; } = [];
    public bool CanReturnToCourse => Context?.ReturnSectionContext is not null || Context?.CourseId > 0;

    /// <summary>
    /// The view hands over the window the video is drawn in before anything plays.
    /// </summary>
    public void AttachSurface(IntPtr handle) => surface.TrySetResult(handle);

    public override Task LoadAsync(object? parameter = null) => RunAsync(async () =>
    {
        // The parameter must be a VideoPlayerContext.
        Context = (VideoPlayerContext)parameter!;
        Playlist.Clear();
        // The playlist lists the section's other files, without the one playing.
        foreach (var file in Context.Playlist.Where(file => file.Id != Context.File.Id)) Playlist.Add(file);
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(CanReturnToCourse));

        var record = await downloads.GetDownloadAsync(Context.File.Id);
        // MaxOfflineDays 0 counts as one day: a download validated 20 hours ago plays offline, one
        // validated 30 hours ago goes online.
        IsOffline = Context.PreferOffline
            && record is { Status: DownloadStatuses.Completed }
            && File.Exists(record.FilePath)
            && DateTimeOffset.UtcNow - record.LastValidatedAt <= TimeSpan.FromDays(Math.Max(record.MaxOfflineDays, 1));
        // Offline playback always starts from zero; only the hub supplies a resume point.
        var resumeSeconds = 0;
        if (IsOffline)
        {
            var (key, iv) = encryption.LoadKeySecurely(record!.KeyFilePath, device.GetDeviceEntropy());
            offlineStream = await encryption.CreateDecryptingReadStreamAsync(record.FilePath, key, iv);
            media = new Media(await runtime.GetEngineAsync(), new StreamMediaInput(offlineStream));
        }
        else
        {
            var playback = await api.GetAsync<PlaybackResponse>($"files/{Context.File.Id}/playback");
            if (string.Equals(playback.Type, "text", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(playback.StreamUrl))
            {
                TextContent = playback.Content ?? string.Empty;
                ShowThumbnail = false;
                // No media or player is made for a text lesson.
                return;
            }

            // The engine is asked for only now, so a text lesson shows without libvlc.
            media = new Media(await runtime.GetEngineAsync(), new Uri(playback.StreamUrl));
            resumeSeconds = Context.StartFromBeginning ? 0 : playback.ResumeSeconds;
        }

        if (resumeSeconds > 0) media.AddOption($":start-time={resumeSeconds}");
        // Playback waits here until the view has attached its surface.
        player = new MediaPlayer(await runtime.GetEngineAsync()) { Hwnd = await surface.Task };
        // LibVLC raises Playing off the UI thread, so the flag is set through the dispatcher.
        player.Playing += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => ShowThumbnail = false);
        player.Play(media);
    });

    [RelayCommand]
    private void TogglePause() => player?.Pause();

    [RelayCommand]
    private Task PlayFileAsync(CourseFile file) => navigation.NavigateAsync(PageKey.VideoPlayer, Context! with { File = file, PreferOffline = true, StartFromBeginning = false });

    [RelayCommand]
    private Task ReturnToCourseAsync() => navigation.NavigateAsync(PageKey.CourseDetail, Context!.ReturnSectionContext?.Course.Id ?? Context.CourseId);

    /// <summary>
    /// The page is disposed when left and again by the container on exit; the second time does nothing.
    /// </summary>
    public override void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The player stops before the media and the stream it reads are released.
        player?.Stop();
        player?.Dispose();
        media?.Dispose();
        offlineStream?.Dispose();
    }
}
