/*
 * Contract for app updates: check for one, which may return null, download a package to a given
 * path with integer progress, or download and install in one call.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IUpdateService
{
    Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    Task DownloadPackageAsync(
        UpdateInfo update,
        string destinationPath,
        IProgress<int> progress,
        CancellationToken cancellationToken = default);

    Task DownloadAndInstallAsync(
        UpdateInfo update,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken = default);
}
