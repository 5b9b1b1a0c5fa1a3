/*
 * Declares what the shared core needs from the device it runs on: a data directory and
 * fingerprint, protection of stored bytes, prompts to the user, installing updates, a chosen
 * download folder and publishing finished files into it, and download progress through a callback.
 */
namespace TelegramDownloader.Core;

/// <summary>What the shared code needs from the platform it runs on.</summary>
public interface IPlatform
{
    Action<long, long>? OnDownloadProgress { get; set; }
    string DataDirectory { get; }
    string GetFingerprint();
    Task<string?> PromptAsync(string message);
    Task InstallUpdateAsync(string downloadedFilePath);
    Task InstallPendingUpdateAsync();
    Task<string?> PickDownloadFolderAsync();
    string? DownloadFolderUri { get; set; }
    string? DownloadFolderName { get; set; }
    byte[]? Protect(byte[] data);
    byte[]? Unprotect(byte[] data);
    Task<bool> DownloadExistsAsync(string fileName, string subfolder);
    Task<string?> PublishToDownloadsAsync(string fileName, string sourcePath, string subfolder);
}
