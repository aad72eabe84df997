/*
 * String constants naming a download's states: pending, downloading, paused, completed and failed.
 */
namespace GarnoNor.Core.Models;

public static class DownloadStatuses
{
    public const string Pending = "pending";
    public const string Downloading = "downloading";
    public const string Paused = "paused";
    public const string Completed = "completed";
    public const string Failed = "failed";
}
