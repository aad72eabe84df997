/*
 * Shows a paged inbox of user messages fetched from the API, with a detail view for the selected
 * message. Loading reads the current page and, when given a message id, opens that message.
 * Opening fetches the full message, takes the unread count from it, swaps the matching row in the
 * list, and asks the notification service to refresh. Paging commands keep CurrentPage within
 * 1..LastPage and reload. The action command sends course or article actions to in-app pages and
 * otherwise opens the message link in the browser.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.WPF.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GarnoNor.WPF.ViewModels;

public sealed record AnnouncementTileViewModel(string Title, string Body, string BackgroundColor, string TextColor, string ActionType, string ActionValue, bool HasAction);
/// <summary>
/// HasSecond lets a two-column row hold a single tile when Second is null.
/// </summary>
public sealed record AnnouncementRowViewModel(AnnouncementTileViewModel First, AnnouncementTileViewModel? Second) { public bool HasSecond => Second is not null; }

public partial class MessagesViewModel(IApiService api, INotificationService notifications, NavigationService navigation) : PageViewModel
{
    public override string Title => "پیام‌ها";
    /// <summary>
    /// Description is computed from UnreadCount rather than stored, so each place that changes
    /// UnreadCount raises its change notification by hand.
    /// </summary>
    public override string Description => UnreadCount > 0 ? $"{UnreadCount} پیام خوانده‌نشده" : "صندوق پیام شما به‌روز است";
    public ObservableCollection<UserMessage> Messages { get; } = [];
    [ObservableProperty] private UserMessage? selectedMessage;
    [ObservableProperty] private int unreadCount;
    [ObservableProperty] private int currentPage = 1;
    [ObservableProperty] private int lastPage = 1;
    /// <summary>
    /// Only a boxed long opens a message; a boxed int id fails the pattern and just loads the page.
    /// </summary>
    public override Task LoadAsync(object? parameter = null)=>RunAsync(async()=>{await LoadPageAsync();if(parameter is long id)await OpenByIdAsync(id);});
    private async Task LoadPageAsync()
    {
        var page=await api.GetAsync<MessagePage>($"messages?page={CurrentPage}");
        Messages.Clear(); foreach(var m in page.Data) Messages.Add(m);
        // LastPage is clamped to at least 1, so a server reporting 0 pages still leaves NextPage
        // blocked at page 1.
        UnreadCount=page.UnreadCount;LastPage=Math.Max(1,page.LastPage);OnPropertyChanged(nameof(Description));
    }
    [RelayCommand]private Task OpenAsync(UserMessage message)=>RunAsync(()=>OpenByIdAsync(message.Id));
    private async Task OpenByIdAsync(long id)
    {
        SelectedMessage=await api.GetAsync<UserMessage>($"messages/{id}");
        UnreadCount=SelectedMessage.UnreadCount;
        // Replacing the row lets the list show the new read state; a message that is not on the
        // current page leaves the list unchanged.
        var existing=Messages.FirstOrDefault(x=>x.Id==id);
        if(existing is not null){var index=Messages.IndexOf(existing);Messages[index]=SelectedMessage;}
        OnPropertyChanged(nameof(Description));
        await notifications.RefreshAsync();
    }
    [RelayCommand]private async Task MarkAllReadAsync()=>await RunAsync(async()=>{await api.PostAsync<OperationResponse>("messages/read-all",null);await LoadPageAsync();await notifications.RefreshAsync();});
    [RelayCommand]private void CloseDetail()=>SelectedMessage=null;
    [RelayCommand]private void OpenMedia()=>OpenExternal(SelectedMessage?.MediaUrl);
    [RelayCommand]private async Task OpenActionAsync()
    {
        if(SelectedMessage is null)return;
        // For example, ActionType "course" with ActionValue "42" opens course 42, while "course"
        // with a non-numeric value falls through to Link.
        if(SelectedMessage.ActionType=="course"&&long.TryParse(SelectedMessage.ActionValue,out var courseId))await navigation.NavigateAsync(PageKey.CourseDetail,courseId);
        else if(SelectedMessage.ActionType=="article"&&long.TryParse(SelectedMessage.ActionValue,out var articleId))await navigation.NavigateAsync(PageKey.ArticleDetail,articleId);
        else OpenExternal(SelectedMessage.Link);
    }
    /// <summary>
    /// CurrentPage changes before the reload, so on page 2 of 3 this loads page 3, and on page 3 it
    /// does nothing.
    /// </summary>
    [RelayCommand]private async Task NextPageAsync(){if(CurrentPage>=LastPage)return;CurrentPage++;await RunAsync(LoadPageAsync);}
    [RelayCommand]private async Task PreviousPageAsync(){if(CurrentPage<=1)return;CurrentPage--;await RunAsync(LoadPageAsync);}
    /// <summary>
    /// Only absolute http or https URLs are opened; null, relative or other-scheme values are
    /// ignored. UseShellExecute hands the URL to the system's default handler.
    /// </summary>
    private static void OpenExternal(string? url){if(Uri.TryCreate(url,UriKind.Absolute,out var uri)&&(uri.Scheme==Uri.UriSchemeHttps||uri.Scheme==Uri.UriSchemeHttp))System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}
}
