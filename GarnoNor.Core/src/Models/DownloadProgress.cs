/*
 * Immutable snapshot of a download's byte counts, transfer speed and optional time remaining.
 */
namespace GarnoNor.Core.Models;

public sealed record DownloadProgress(
    long BytesReceived,
    long TotalBytes,
    double SpeedBytesPerSecond,
    TimeSpan? EstimatedRemaining);
