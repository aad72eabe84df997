/*
 * Manages certificate status for the user's courses. Loading asks for sign-in when the session has
 * no user, then fetches status from me/certificates. Saving an English name validates it locally,
 * sends it, copies it into the session profile, publishes that profile and applies the returned
 * certificates. Issuing posts to the course's issue endpoint, opens the returned download link and
 * reloads the list. Links open in the shell only for absolute http or https URLs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.WPF.Services;

namespace GarnoNor.WPF.ViewModels;

public partial class CertificatesViewModel : PageViewModel
{
    /// <summary>
    /// The pattern is a letter followed by 1 to 140 letters, spaces, dots, apostrophes or hyphens,
    /// so names run from 2 to 141 characters. For example, "Jo" passes, while "J" and "Jo2" fail.
    /// </summary>
    private static readonly Regex EnglishNameRegex = new("^[A-Za-z][A-Za-z .'-]{1,140}$", RegexOptions.Compiled);
    private readonly IApiService _api;
    private readonly AppSessionContext _session;
    private readonly AuthenticationService _authentication;
    private readonly AccountSessionService _accountSession;
    [ObservableProperty] private bool requiresEnglishName;
    [ObservableProperty] private string englishName;
    [ObservableProperty] private string statusMessage;

    public CertificatesViewModel(
        IApiService api,
        AppSessionContext session,
        AuthenticationService authentication,
        AccountSessionService accountSession)
    {
        _api = api;
        _session = session;
        _authentication = authentication;
        _accountSession = accountSession;
        Courses = [];
        englishName = string.Empty;
        statusMessage = string.Empty;
    }

    public override string Title => "گواهینامه‌های من";
    public override string Description => "وضعیت صدور مدرک دوره‌های فعال شما";
    public ObservableCollection<CourseCertificateStatus> Courses { get; }
    public bool HasCourses => Courses.Count > 0;

    public override Task LoadAsync(object? parameter = null) => RunAsync(async () =>
    {
        // Authentication is tried only when no user is held in the session. If it returns false,
        // the load stops without fetching.
        if (_session.User is null
            && !await _authentication.EnsureAuthenticatedAsync("برای مشاهده گواهی‌نامه‌ها وارد حساب خود شوید."))
        {
            return;
        }

        await LoadCertificatesAsync();
    });

    [RelayCommand]
    private Task SaveEnglishNameAsync() => RunAsync(async () =>
    {
        var normalized = EnglishName.Trim();
        if (!EnglishNameRegex.IsMatch(normalized))
        {
            // Throwing here stops the request from being sent, and the exception propagates out of
            // the RunAsync delegate.
            throw new InvalidOperationException("نام و نام خانوادگی انگلیسی را فقط با حروف انگلیسی وارد کنید.");
        }

        var response = await _api.PutAsync<CertificateNameResponse>(
            "me/certificate-name",
            new { englishName = normalized });
        // This falls back to the trimmed input when the response carries no name.
        EnglishName = response.EnglishName ?? normalized;
        RequiresEnglishName = false;
        StatusMessage = response.Message;
        if (_session.User is not null)
        {
            // The record copy with the new name replaces the session user and is then passed to
            // PublishProfile.
            var updatedProfile = _session.User with { EnglishName = EnglishName };
            _session.User = updatedProfile;
            _accountSession.PublishProfile(updatedProfile);
        }

        Apply(response.Certificates);
    });

    [RelayCommand]
    private Task IssueAsync(CourseCertificateStatus course) => RunAsync(async () =>
    {
        var response = await _api.PostAsync<CertificateIssueResponse>($"me/certificates/{course.CourseId}/issue", null);
        StatusMessage = response.Message;
        OpenUrl(response.Certificate.DownloadUrl);
        await LoadCertificatesAsync();
    });

    [RelayCommand]
    private void Download(CourseCertificateStatus course)
    {
        // Courses without a certificate or a download URL are ignored.
        if (course.Certificate is null || string.IsNullOrWhiteSpace(course.Certificate.DownloadUrl)) return;
        OpenUrl(course.Certificate.DownloadUrl);
    }

    private async Task LoadCertificatesAsync()
    {
        var response = await _api.GetAsync<CertificatesResponse>("me/certificates");
        Apply(response);
    }

    private void Apply(CertificatesResponse response)
    {
        RequiresEnglishName = response.RequiresEnglishName;
        // The name is taken from the response first, then from the session profile, then left
        // empty.
        EnglishName = response.EnglishName ?? _session.User?.EnglishName ?? string.Empty;
        Courses.Clear();
        foreach (var course in response.Courses) Courses.Add(course);
        // HasCourses is computed from Courses, so its change notice is raised by hand after the
        // refill.
        OnPropertyChanged(nameof(HasCourses));
    }

    private static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
