/*
 * Bundles what opening the video player needs: the file, course, section, playlist and optional
 * start preferences.
 */
namespace GarnoNor.WPF.ViewModels;

public sealed record VideoPlayerContext(
    GarnoNor.Core.Models.CourseFile File,
    long CourseId,
    string? CourseTitle,
    string? SectionTitle,
    IReadOnlyList<GarnoNor.Core.Models.CourseFile> Playlist,
    bool PreferOffline = false,
    string? ThumbnailUrl = null,
    CourseSectionContext? ReturnSectionContext = null,
    bool StartFromBeginning = false);
