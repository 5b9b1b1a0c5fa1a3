/*
 * Edits the Telegram credentials and download folder held in the shared AppSettings instance. Text
 * fields are copied into it only on Save, which then calls AppState.RequestSave. A picked folder
 * updates the settings and the platform at once, but PickFolderAsync does not request a save
 * itself.
 */
using TelegramDownloader.Core;
using TelegramDownloader.Core.Models;

namespace TelegramDownloader.Android.Pages;

public partial class SettingsPage : ContentPage
{
    readonly IPlatform _platform;
    readonly AppSettings _settings;

    public SettingsPage(IPlatform platform, AppSettings settings)
    {
        InitializeComponent();
        _platform = platform;
        _settings = settings;
        // An ApiId of 0 means unset and is shown as an empty field.
        ApiIdEntry.Text = settings.ApiId == 0 ? "" : settings.ApiId.ToString();
        ApiHashEntry.Text = settings.ApiHash;
        PhoneEntry.Text = settings.PhoneNumber;
        // The platform's stored name is used when it has one; otherwise the name comes from the
        // URI. For example, ".../tree/primary%3ADownload%2FVideos" unescapes to
        // "primary:Download/Videos", and splitting on / and : leaves "Videos".
        FolderLabel.Text = platform.DownloadFolderName ?? FolderName(platform.DownloadFolderUri);
    }

    /// <summary>A folder URI is named by its last segment; no folder means the device's Downloads.</summary>
    static string FolderName(string? uri) => uri is null ? "Downloads" : Uri.UnescapeDataString(uri).TrimEnd('/').Split('/', ':')[^1];

    async void OnPickClicked(object? sender, EventArgs e) => await PickFolderAsync();
    void OnSaveClicked(object? sender, EventArgs e) => Save();

    public async Task PickFolderAsync()
    {
        var uri = await _platform.PickDownloadFolderAsync();
        if (uri is null) return;
        _platform.DownloadFolderUri = _settings.DownloadFolder = uri;
        FolderLabel.Text = _platform.DownloadFolderName = FolderName(uri);
    }

    public void Save()
    {
        // An id that is not a number, including an empty field, stops the save before any setting
        // changes.
        if (!int.TryParse(ApiIdEntry.Text?.Trim(), out var apiId)) { StatusLabel.Text = "The API id must be a number."; return; }
        _settings.ApiId = apiId;
        _settings.ApiHash = ApiHashEntry.Text?.Trim() ?? "";
        _settings.PhoneNumber = PhoneEntry.Text?.Trim() ?? "";
        AppState.RequestSave();
        StatusLabel.Text = "Settings saved.";
    }
}
