/*
 * Starts the WPF application: reads settings, builds a container of singleton services,
 * initializes the local database, then configures the asset cache and starts the background
 * services. Only after that is the shell window shown and sent to the Articles page, and then, if
 * enabled, a newer release is offered. At exit, notification polling is stopped before the
 * container is disposed.
 */
using System.IO;
using System.Windows;
using GarnoNor.Core.Configuration;
using GarnoNor.Core.Interfaces;
using GarnoNor.Infrastructure;
using GarnoNor.Infrastructure.Data;
using GarnoNor.Infrastructure.Diagnostics;
using GarnoNor.Infrastructure.Media;
using GarnoNor.Infrastructure.Network;
using GarnoNor.WPF.Services;
using GarnoNor.WPF.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoNor.WPF;

/// <summary>
/// The program's start: settings from appsettings.json (environment variables such as
/// Api__BaseUrl override them), the services, the background work, then the shell on Articles.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Kept so that OnExit can stop polling and dispose the singletons.
    /// </summary>
    private ServiceProvider? services;

    /// <summary>
    /// Runs as async void, so the UI keeps running during each await while the steps below still
    /// happen in the order written.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        // A missing configuration section gives default options instead of null.
        var apiOptions = configuration.GetSection(ApiOptions.SectionName).Get<ApiOptions>() ?? new ApiOptions();
        var appOptions = configuration.GetSection(AppOptions.SectionName).Get<AppOptions>() ?? new AppOptions();
        services = BuildServices(apiOptions, appOptions);

        // The database is initialized before any background service starts, since the services
        // below depend on it.
        await services.GetRequiredService<LocalDatabase>().InitializeAsync();
        // The asset cache lives in a "Cache" folder beside the database file, and its base URI
        // matches the API's base URL.
        AssetCacheService.Configure(
            Path.Combine(Path.GetDirectoryName(JsonDefaults.ExpandPath(appOptions.DatabasePath))!, "Cache"),
            new Uri(apiOptions.BaseUrl));
        services.GetRequiredService<ContentPreloadService>().Start();
        services.GetRequiredService<UiResponsivenessMonitor>().Start();
        services.GetRequiredService<VideoPlaybackRuntime>().StartWarmup();
        services.GetRequiredService<INotificationService>().StartPolling();
        services.GetRequiredService<ScheduledDownloadService>().Start();

        var shell = services.GetRequiredService<ShellWindow>();
        // Set as MainWindow before Show, so the application treats the shell as its main window.
        MainWindow = shell;
        shell.Show();
        // The update offer waits until the first page has loaded, so a forced shutdown happens
        // over a running shell.
        await services.GetRequiredService<NavigationService>().NavigateAsync(PageKey.Articles);
        if (appOptions.UpdateCheckOnStartup) await OfferUpdateAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Polling is stopped before the services are disposed, which would otherwise leave it
        // running against disposed objects.
        services?.GetService<INotificationService>()?.StopPolling();
        services?.Dispose();
        base.OnExit(e);
    }

    private static ServiceProvider BuildServices(ApiOptions apiOptions, AppOptions appOptions)
    {
        var collection = new ServiceCollection()
            .AddSingleton(apiOptions)
            .AddSingleton(appOptions)
            .AddSingleton<IApiService, ApiService>()
            .AddSingleton<LocalDatabase>()
            .AddSingleton<ILocalDatabase>(provider => provider.GetRequiredService<LocalDatabase>())
            .AddSingleton<IContentCacheService, ContentCacheService>()
            .AddSingleton<IActivityLogService, ActivityLogService>()
            .AddSingleton<IEncryptionService, EncryptionService>()
            .AddSingleton<IDeviceService, DeviceService>()
            .AddSingleton<IOfflineRecoveryService, OfflineRecoveryService>()
            .AddSingleton<IDownloadService, DownloadService>()
            .AddSingleton<IUpdateService>(provider => new UpdateService(provider.GetRequiredService<IApiService>(), provider.GetRequiredService<IDeviceService>().GetAppVersion()))
            .AddSingleton<BaleSignInService>()
            .AddSingleton<AppSessionContext>()
            .AddSingleton<AccountSessionService>()
            .AddSingleton<AuthenticationService>()
            .AddSingleton<INotificationService, NotificationService>()
            .AddSingleton<PaymentWindowService>()
            .AddSingleton<ScheduledDownloadService>()
            .AddSingleton<NavigationService>()
            .AddSingleton<UpdatePackageSaveService>()
            .AddSingleton<ContentPreloadService>()
            .AddSingleton<UiResponsivenessMonitor>()
            .AddSingleton<VideoPlaybackRuntime>()
            .AddSingleton<ShellWindow>();
        foreach (var page in NavigationService.PageTypes)
        {
            // Pages are registered as transient, so each resolution produces a new page instance.
            collection.AddTransient(page);
        }

        return collection.BuildServiceProvider();
    }

    /// <summary>
    /// Offers a newer release; declining a forced one ends the program.
    /// </summary>
    private async Task OfferUpdateAsync()
    {
        GarnoNor.Core.Models.UpdateInfo? update;
        try
        {
            update = await services!.GetRequiredService<IUpdateService>().CheckForUpdateAsync();
        }
        catch (Exception)
        {
            // Without the hub there is nothing to offer; the check runs again at the next start.
            return;
        }

        if (update is null) return;
        var question = $"نسخه {update.Version} GARNONOR آماده است.\n{update.ReleaseNotes}\n\nاکنون دریافت شود؟";
        string? saved = null;
        if (MessageBox.Show(question, "بروزرسانی", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            try
            {
                // The progress object has no handler, so progress reports go nowhere; saved stays
                // null when the download is declined inside, or when it throws.
                saved = await services!.GetRequiredService<UpdatePackageSaveService>().AskAndDownloadAsync(update, new Progress<int>());
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "بروزرسانی", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // A forced update that was not saved, whether declined here, cancelled, or failed, shuts
        // the program down.
        if (saved is null && update.IsForced)
        {
            MessageBox.Show("این نسخه اجباری است؛ بدون نصب آن برنامه بسته می‌شود.", "بروزرسانی", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
        }
    }
}
