/*
 * Asks the user for a save path for an update package, hands the download to IUpdateService, and
 * then opens Explorer with the saved file selected. The extension taken from the download URL sets
 * the default file name, DefaultExt and the preselected filter. Cancelling the dialog returns null
 * without downloading. If the download throws, the exception propagates and the folder is not
 * opened.
 */
using System.IO;
using Microsoft.Win32;
using GarnoNor.Core.Models;
using GarnoNor.Core.Interfaces;

namespace GarnoNor.WPF.Services;

/// <summary>
/// Asks the user where a release package should be saved, downloads it there through
/// IUpdateService and then reveals the saved file in Explorer.
/// </summary>
public sealed class UpdatePackageSaveService
{
    private readonly IUpdateService _updates;

    public UpdatePackageSaveService(IUpdateService updates) => _updates = updates;

    public async Task<string?> AskAndDownloadAsync(
        UpdateInfo update,
        IProgress<int> progress,
        CancellationToken cancellationToken = default)
    {
        var extension = ResolveExtension(update.DownloadUrl);
        // FilterIndex is 1-based. ".zip" preselects the first filter, and ".exe" or ".msi"
        // preselect the installer filter.
        var dialog = new SaveFileDialog
        {
            Title = "ذخیره نسخه جدید GARNONOR",
            FileName = $"GARNONOR-{SafeVersion(update.Version)}{extension}",
            DefaultExt = extension,
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = DefaultDownloadsDirectory(),
            Filter = "فایل Zip بروزرسانی (*.zip)|*.zip|نصب‌کننده ویندوز (*.exe;*.msi)|*.exe;*.msi|همه فایل‌ها (*.*)|*.*",
            FilterIndex = extension == ".zip" ? 1 : 2,
        };

        // ShowDialog returns a nullable bool, and both false and null count as a cancel.
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        // The folder is opened only after the download task completes successfully.
        await _updates.DownloadPackageAsync(update, dialog.FileName, progress, cancellationToken);
        OpenContainingFolder(dialog.FileName);
        return dialog.FileName;
    }

    private static string ResolveExtension(string downloadUrl)
    {
        // Relative or malformed URLs, and any extension other than zip, exe or msi, fall back to
        // ".zip".
        if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri))
        {
            var extension = Path.GetExtension(uri.LocalPath).ToLowerInvariant();
            if (extension is ".zip" or ".exe" or ".msi")
            {
                return extension;
            }
        }

        return ".zip";
    }

    private static string SafeVersion(string value)
    {
        // Only letters, digits, '-', '.' and '_' are kept, so "v1.2 beta/3" becomes "v1.2beta3".
        // If nothing is left, "latest" is used.
        var safe = new string(value.Where(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_').ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "latest" : safe;
    }

    private static string DefaultDownloadsDirectory()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Falls back to the desktop when the user profile has no Downloads folder.
        return Directory.Exists(downloads) ? downloads : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    private static void OpenContainingFolder(string filePath)
    {
        try
        {
            // The /select switch opens the folder with the file highlighted. If starting Explorer
            // fails, the containing directory is opened through the shell instead.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = false });
        }
        catch
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(directory) { UseShellExecute = true });
            }
        }
    }
}
