namespace TelegramDownloader.Core.Storage;

/// <summary>The record of finished downloads: one video key a line.</summary>
public class DownloadStore(string dataDirectory)
{
    readonly string _path = Path.Combine(dataDirectory, "downloads.txt");

    public bool Contains(string key) => File.Exists(_path) && File.ReadLines(_path).Contains(key);
    public void Add(string key) => File.AppendAllLines(_path, [key]);
}
