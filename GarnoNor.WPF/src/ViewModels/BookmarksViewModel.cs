/*
 * Lists the user's bookmarks, fetched straight from the API on every load with no cache, and
 * replaces the collection each time. Playing a bookmark navigates to the video player with a
 * minimal course file built from the bookmark. It uses 0 and empty strings when the course or
 * section is missing, and passes an empty list as the last context argument.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.WPF.Services;

namespace GarnoNor.WPF.ViewModels;

public partial class BookmarksViewModel : PageViewModel
{
    private readonly IApiService _api;
    private readonly NavigationService _navigation;

    public BookmarksViewModel(IApiService api, NavigationService navigation)
    {
        _api = api;
        _navigation = navigation;
        Items = [];
    }

    public override string Title => "پارت منتخب";
    public override string Description => "فایل‌هایی که برای ادامه یادگیری ذخیره کرده‌اید";
    public ObservableCollection<BookmarkItem> Items { get; }

    public override Task LoadAsync(object? parameter = null) => RunAsync(async () =>
    {
        var page = await _api.GetAsync<BookmarkPage>("bookmarks");
        Items.Clear();
        foreach (var item in page.Data) Items.Add(item);
    });

    [RelayCommand]
    private Task PlayAsync(BookmarkItem item) => _navigation.NavigateAsync(
        PageKey.VideoPlayer,
        new VideoPlayerContext(
            new CourseFile { Id = item.VideoId, Title = item.Title },
            item.Course?.Id ?? 0,
            item.Course?.Title ?? string.Empty,
            item.Section?.Title ?? string.Empty,
            []));
}
