/*
 * Lists the signed-in user's courses from a per-user cache entry. A cached list is shown at once
 * and then refreshed in the background. Without a cache entry, the load waits for a refresh from
 * the "my/courses" endpoint. Nothing loads when there is no session user.
 */
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.WPF.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace GarnoNor.WPF.ViewModels;

public partial class MyCoursesViewModel(IContentCacheService contentCache, NavigationService navigation, AppSessionContext session) : PageViewModel
{
    public override string Title => "دوره\u200cهای من";
    public override string Description => "پیشرفت، زمان مشاهده و دسترسی فعال";
    public ObservableCollection<CourseSummary> Courses { get; } = [];

    public override Task LoadAsync(object? parameter = null) => RunAsync(async () =>
    {
        if (session.User is null) return;
        // The key includes the user id, so one user's cached list is never shown to another.
        var key = $"user:{session.User.Id}:my-courses";
        var cached = await contentCache.ReadAsync<List<CourseSummary>>(key);
        if (cached is not null) Apply(cached.Value);
        if (cached is null)
        {
            var refresh = await contentCache.RefreshAsync<List<CourseSummary>>(key, "my/courses");
            Apply(refresh.Value);
        }
        else _ = RefreshInBackgroundAsync(key);
    });

    /// <summary>
    /// The task is discarded by the caller, so any exception is swallowed here and the cached list
    /// stays on screen.
    /// </summary>
    private async Task RefreshInBackgroundAsync(string key)
    {
        try
        {
            var result = await contentCache.RefreshAsync<List<CourseSummary>>(key, "my/courses");
            // The list is redrawn only when the refresh reports changed content.
            if (result.IsModified) Apply(result.Value!);
        }
        catch { }
    }

    /// <summary>
    /// Refills the same collection instance so existing bindings keep tracking it.
    /// </summary>
    private void Apply(IReadOnlyList<CourseSummary> courses)
    {
        Courses.Clear();
        foreach (var c in courses) Courses.Add(c);
    }

    [RelayCommand] private Task OpenCourseAsync(CourseSummary course) => navigation.NavigateAsync(PageKey.CourseDetail, course.Id);
}
