/*
 * Starts the MAUI application with its shell window and links AppState.SaveNow to writing the
 * settings instance it is given, so pages only need to request a save.
 */
using TelegramDownloader.Core.Models;
using TelegramDownloader.Core.Storage;

namespace TelegramDownloader.Android;

public partial class App : Application
{
    public App(SettingsStore settingsStore, AppSettings settings)
    {
        InitializeComponent();
        // Any page's save request writes the settings.
        AppState.SaveNow += () => settingsStore.Save(settings);
    }

    protected override Window CreateWindow(IActivationState? activationState) => new(new AppShell());
}
