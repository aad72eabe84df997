/*
 * Plain data types for app updates, the device list and user preferences, most of them immutable
 * after construction. DeviceItem is the only type with logic: its read-only titles are computed on
 * each read from its stored fields, and blank values are trimmed away so the user interface never
 * receives null. AppPreferences is the one mutable type, and its property initializers supply the
 * defaults for a fresh settings object. WindowsVersionResponse keeps every field nullable, while
 * UpdateInfo holds non-null strings apart from the optional hash.
 */
using System;
using System.Linq;

namespace GarnoNor.Core.Models;

public sealed record UpdateInfo(
    string Version,
    string DownloadUrl,
    bool IsForced,
    string ReleaseNotes,
    string? Sha256 = null);

public sealed record UpdateDownloadProgress(
    int Percent,
    long BytesReceived,
    long? TotalBytes,
    double SpeedBytesPerSecond,
    TimeSpan? EstimatedRemaining);

public sealed class DeviceItem
{
    public long Id { get; init; }
    public string DeviceUuid { get; init; } = string.Empty;
    public string DeviceName { get; init; }
    public string Type { get; init; } = string.Empty;
    public string Os { get; init; }
    public string DisplayName { get; init; }
    public string PlatformName { get; init; }
    public string BrandName { get; init; }
    public string ModelName { get; init; }
    public string BrowserName { get; init; }
    public string DeviceCategory { get; init; }
    public string ScreenLabel { get; init; }
    public string AppVersion { get; init; }
    public string Status { get; init; } = string.Empty;
    public string IpAddress { get; init; }
    public string LastSeenAtJalali { get; init; }
    public bool IsCurrent { get; init; }
    /// <summary>
    /// Takes the first non-blank value, trimmed, so a DisplayName of "  " and a DeviceName of "
    /// Laptop " gives "Laptop". Only when both are blank does it fall back to a fixed label, which
    /// depends on whether Type is exactly "windows" (case-sensitive).
    /// </summary>
    public string DisplayTitle => FirstFilled(DisplayName, DeviceName, Type == "windows" ? "Windows PC" : "دستگاه ناشناس");
    /// <summary>
    /// Follows the same rule but has no literal fallback, so it returns an empty string when all
    /// three values are blank.
    /// </summary>
    public string PlatformTitle => FirstFilled(PlatformName, Os, Type);
    public string DetailsTitle
    {
        get
        {
            // Drops blank parts, trims the rest and removes duplicates case-insensitively while
            // keeping the first spelling. For example, "Desktop", "desktop" and "1920x1080" give
            // "Desktop · 1920x1080", and all-blank input gives an empty string.
            var parts = new[] { DeviceCategory, BrowserName, ScreenLabel }
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string, and never null.
    /// </summary>
    private static string FirstFilled(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}

public sealed class AppPreferences
{
    public int SchemaVersion { get; set; } = 6;
    public bool IsDarkTheme { get; set; }
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool CloseChoiceRemembered { get; set; }
    public bool ShowDownloadRecommendation { get; set; } = true;
    public string? LastDownloadRecommendationDate { get; set; }
    public bool DiagnosticsEnabled { get; set; } = true;
    public bool DiagnosticsVerbose { get; set; }
    public bool CrashDumpsEnabled { get; set; }
    public int JumpSeconds { get; set; } = 15;
    public double PlaybackRate { get; set; } = 1.0;
    public string DefaultDownloadQuality { get; set; } = "1080p";
    public string? DownloadsPath { get; set; }
    public string? DeferredUpdateVersion { get; set; }
    public DateTimeOffset? UpdateReminderAtUtc { get; set; }
    public int UpdateReminderDays { get; set; } = 1;
}

public sealed class WindowsVersionResponse
{
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public bool IsForced { get; init; }
    public string? ReleaseNotes { get; init; }
    public string? Sha256 { get; init; }
}
