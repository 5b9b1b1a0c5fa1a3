namespace TelegramDownloader.Core.Models;

public class AppSettings
{
    /// <summary>The picked folder's URI; null saves to the device's Downloads.</summary>
    public string? DownloadFolder { get; set; }
    public int ApiId { get; set; }
    public string ApiHash { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
}
