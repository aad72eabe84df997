/*
 * Checks the hub's Windows release entry and downloads its package in a single streaming pass that
 * hashes the bytes while writing them. DownloadPackageAsync saves to a path the caller picks, and
 * DownloadAndInstallAsync saves to the temp folder and then launches the file.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;

namespace GarnoNor.Infrastructure;

/// <summary>
/// Compares the hub's Windows release with the running version and downloads a package, checked
/// against its SHA-256.
/// </summary>
public sealed class UpdateService(IApiService api, string currentVersion) : IUpdateService
{
    /// <summary>
    /// No client timeout is set because a package download can take a long time; the cancellation
    /// token is the only way to stop one.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var release = await api.GetAsync<WindowsVersionResponse>("app/windows/version", cancellationToken);
        // Returns null when either version fails to parse, no URL is given, or the release is not
        // newer; Version compares fields as numbers, so "1.2.10" counts as newer than "1.2.9".
        if (!Version.TryParse(release.LatestVersion, out var latest) || string.IsNullOrWhiteSpace(release.DownloadUrl)
            || !Version.TryParse(currentVersion, out var current) || latest <= current)
        {
            return null;
        }

        return new UpdateInfo(release.LatestVersion!, release.DownloadUrl, release.IsForced, release.ReleaseNotes ?? string.Empty, release.Sha256);
    }

    public Task DownloadPackageAsync(UpdateInfo update, string destinationPath, IProgress<int> progress, CancellationToken cancellationToken = default) =>
        DownloadAsync(update, destinationPath, value => progress.Report(value.Percent), cancellationToken);

    public async Task DownloadAndInstallAsync(UpdateInfo update, IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        var extension = Path.GetExtension(new Uri(update.DownloadUrl).LocalPath);
        // The extension comes from the URL's path and defaults to ".exe", so for example version
        // 2.0 from ".../setup.msi" is saved as a .msi file named with "2.0" in the temp folder.
        var destination = Path.Combine(Path.GetTempPath(), $"GARNONOR-{update.Version}{(string.IsNullOrEmpty(extension) ? ".exe" : extension)}");
        await DownloadAsync(update, destination, value => progress?.Report(value), cancellationToken);
        // The shell opens the package and the method returns without waiting for the installer.
        Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
    }

    private static async Task DownloadAsync(UpdateInfo update, string destinationPath, Action<UpdateDownloadProgress> report, CancellationToken cancellationToken)
    {
        // Reading headers only lets the body stream straight to disk instead of buffering it in
        // memory.
        using var response = await Client.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        var clock = Stopwatch.StartNew();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = File.Create(destinationPath))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer, 0, read);
                received += read;
                // Speed is bytes per second, and the minimum elapsed time avoids dividing by zero
                // on the first chunk.
                var speed = received / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                // For example, 5,000,000 of 20,000,000 bytes gives 25 percent; without a
                // Content-Length the percent stays 0 and no remaining time is given.
                report(new UpdateDownloadProgress(
                    total is > 0 ? (int)(received * 100 / total.Value) : 0,
                    received,
                    total,
                    speed,
                    total is > 0 ? TimeSpan.FromSeconds((total.Value - received) / Math.Max(speed, 1)) : null));
            }
        }

        // The check runs only when the release gave a hash, and after both streams are closed, so
        // the file can be deleted; ToHexString is uppercase, hence the case-insensitive
        // comparison.
        if (!string.IsNullOrWhiteSpace(update.Sha256)
            && !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(destinationPath);
            throw new InvalidOperationException("فایل دریافت‌شده با نسخه منتشرشده مطابقت ندارد و حذف شد. دوباره تلاش کنید.");
        }
    }
}
