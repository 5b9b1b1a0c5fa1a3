using System.Text.Json;
using TelegramDownloader.Core.Models;

namespace TelegramDownloader.Core.Storage;

/// <summary>The settings file in the data directory, written through the platform's Protect.</summary>
public class SettingsStore(IPlatform platform)
{
    string FilePath => Path.Combine(platform.DataDirectory, "settings.bin");

    /// <summary>A missing or unreadable file gives default settings.</summary>
    public AppSettings Load()
    {
        try
        {
            var json = platform.Unprotect(File.ReadAllBytes(FilePath));
            return json is null ? new() : JsonSerializer.Deserialize<AppSettings>(json) ?? new();
        }
        catch { return new(); }
    }

    public void Save(AppSettings settings)
        => File.WriteAllBytes(FilePath, platform.Protect(JsonSerializer.SerializeToUtf8Bytes(settings))
            ?? throw new InvalidOperationException("The settings could not be protected."));
}
