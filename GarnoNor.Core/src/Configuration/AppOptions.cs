/*
 * Binds the App configuration section, and every setting has a default. The values cover storage
 * locations, intervals in seconds, and startup and tray behaviour.
 */
namespace GarnoNor.Core.Configuration;

public sealed class AppOptions
{
    public const string SectionName = "App";

    public string Name { get; set; } = "GARNONOR";
    /// <summary>
    /// These path defaults keep %AppData% as literal text, so environment variables have to be
    /// expanded before the path is opened.
    /// </summary>
    public string DownloadsPath { get; set; } = "%AppData%\\GarnoNor\\Downloads";
    public string LogsPath { get; set; } = "%AppData%\\GarnoNor\\Logs";
    public string DatabasePath { get; set; } = "%AppData%\\GarnoNor\\garnonor.db";
    public int ProgressSaveIntervalSeconds { get; set; } = 15;
    public bool UpdateCheckOnStartup { get; set; } = true;
    public int NotificationPollingIntervalSeconds { get; set; } = 60;
    public int ConnectivityCheckIntervalSeconds { get; set; } = 30;
    public bool DefaultMinimizeToTray { get; set; } = true;
}
