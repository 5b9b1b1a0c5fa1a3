/*
 * Activates a licence key with a server and checks that server for app updates. The key and this
 * device's fingerprint are kept in license.bin in the platform's data directory, wrapped by the
 * platform's Protect. IsActivated reads that file back through Unprotect and compares its
 * fingerprint with the current one, so a copied file or a changed fingerprint reads as not
 * activated. An update check compares version strings, streams the new file into update.download
 * while reporting progress, and leaves the installing to the platform. Network, timeout and
 * invalid-operation failures return the Unreachable text, and other exceptions propagate to the
 * caller.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TelegramDownloader.Core;

/// <summary>The device's licence and the app's updates, both from the licence server whose address is
/// the TDL_LICENSE_SERVER environment variable.</summary>
public abstract class LicenseService(IPlatform platform)
{
    const string Unreachable = "The licence server cannot be reached.";
    /// <summary>
    /// When the variable is missing or is not an absolute URI, BaseAddress stays null. The relative
    /// requests below then throw InvalidOperationException, which the catch filters turn into the
    /// Unreachable message.
    /// </summary>
    readonly HttpClient _http = new() { BaseAddress = Uri.TryCreate(Environment.GetEnvironmentVariable("TDL_LICENSE_SERVER"), UriKind.Absolute, out var server) ? server : null };

    /// <summary>The platform's name and the installed app's version, as the server knows them.</summary>
    protected abstract string PlatformName { get; }
    protected abstract string AppVersion { get; }

    string LicensePath => Path.Combine(platform.DataDirectory, "license.bin");
    public string Fingerprint => platform.GetFingerprint();

    /// <summary>True only for a licence activated for this device's fingerprint.</summary>
    public bool IsActivated
    {
        get
        {
            // Any exception while reading, unprotecting or parsing gives false. Here only the
            // stored fingerprint is compared, and the key is not sent to the server again.
            try { return JsonSerializer.Deserialize<LicenseState>(platform.Unprotect(File.ReadAllBytes(LicensePath))!)?.Fingerprint == Fingerprint; }
            catch { return false; }
        }
    }

    public async Task<string> ActivateAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "Enter a licence key.";
        try
        {
            using var response = await _http.PostAsJsonAsync("activate", new { key = key.Trim(), fingerprint = Fingerprint, platform = PlatformName });
            if (!response.IsSuccessStatusCode) return "Activation refused: " + await response.Content.ReadAsStringAsync();
            // Runs only after the server accepts the key. It stores the trimmed key together with
            // the fingerprint that IsActivated later compares against.
            File.WriteAllBytes(LicensePath, platform.Protect(JsonSerializer.SerializeToUtf8Bytes(new LicenseState(key.Trim(), Fingerprint)))!);
            return "Licence activated.";
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException) { return Unreachable; }
    }

    /// <summary>Downloads the server's newest version for this platform when it is newer than the app,
    /// with progress through OnDownloadProgress, and hands it to the platform's installer.</summary>
    public async Task<string> CheckForUpdateAsync()
    {
        try
        {
            var update = await _http.GetFromJsonAsync<UpdateInfo>($"update?platform={PlatformName}");
            // Version.Parse needs at least major.minor. For example, a server "1.3.0" against an
            // app "1.2.9" leads to a download, and equal versions return up to date. A malformed
            // string throws FormatException, which the filter below does not catch.
            if (update?.Version is null || update.Url is null || Version.Parse(update.Version) <= Version.Parse(AppVersion)) return "The app is up to date.";
            var path = Path.Combine(platform.DataDirectory, "update.download");
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // in 80 KB chunks instead of being buffered whole.
            using (var response = await _http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header the total is 0, so progress receivers must allow
                // for a zero total.
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long received = 0;
                for (int n; (n = await source.ReadAsync(buffer)) > 0;)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n));
                    // received is increased before the call, so each report carries the running
                    // count, for example 81920 and then 163840 for two full buffers.
                    platform.OnDownloadProgress?.Invoke(received += n, total);
                }
            }
            // Both streams are disposed when the using block ends, so the installer gets a
            // complete, closed file.
            await platform.InstallUpdateAsync(path);
            return $"Version {update.Version} is downloaded.";
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException) { return Unreachable; }
    }

    record LicenseState(string Key, string Fingerprint);
    record UpdateInfo(string? Version, string? Url);
}
