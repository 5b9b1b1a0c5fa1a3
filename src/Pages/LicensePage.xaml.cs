/*
 * A page that shows this device's fingerprint and licence state. Its buttons activate a key, check
 * for an update, or install an update the platform already has pending. The licence service's
 * result text goes straight into the status label.
 */
using TelegramDownloader.Core;

namespace TelegramDownloader.Android.Pages;

public partial class LicensePage : ContentPage
{
    readonly LicenseService _license;
    readonly IPlatform _platform;

    public LicensePage(LicenseService license, IPlatform platform)
    {
        InitializeComponent();
        _license = license;
        _platform = platform;
        FingerprintLabel.Text = license.Fingerprint;
        ShowState();
    }

    void ShowState() => StateLabel.Text = _license.IsActivated ? "Activated" : "Not activated";

    async void OnActivateClicked(object? sender, EventArgs e) => await ActivateAsync();
    async void OnCheckClicked(object? sender, EventArgs e) => await CheckForUpdateAsync();
    async void OnInstallClicked(object? sender, EventArgs e) => await _platform.InstallPendingUpdateAsync();

    public async Task ActivateAsync()
    {
        StatusLabel.Text = await _license.ActivateAsync(KeyEntry.Text ?? "");
        // The state is shown again after activation, because a success rewrites the licence file.
        ShowState();
    }

    public async Task CheckForUpdateAsync() => StatusLabel.Text = await _license.CheckForUpdateAsync();
}
