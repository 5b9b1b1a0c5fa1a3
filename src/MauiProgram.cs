/*
 * Builds the MAUI app and its service container for Android. Settings are loaded before the
 * container exists, so the saved download folder is already set on the platform object and the
 * same settings instance is then registered. Singletons share that one platform object.
 * TelegramService is hooked to AppState.SaveNow, and Entry and Picker native views are restyled.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Microsoft.Maui.Handlers;
using TelegramDownloader.Android.Pages;
using TelegramDownloader.Core;
using TelegramDownloader.Core.Models;
using TelegramDownloader.Core.Storage;
using TelegramDownloader.Core.Telegram;

namespace TelegramDownloader.Android;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // Item updates from background threads → UI thread.
        VideoItem.MarshalToUi = action => MainThread.BeginInvokeOnMainThread(action);

        var platform = new PlatformService();
        // Routes download progress into the service's notification when the service is running;
        // errors are swallowed.
        platform.OnDownloadProgress = (received, total) =>
        {
            try { DownloadService.Instance?.UpdateProgress("Telegram Downloader update", received, total); } catch { }
        };
        var settingsStore = new SettingsStore(platform);
        var settings = settingsStore.Load();
        // An empty saved folder becomes null.
        platform.DownloadFolderUri = string.IsNullOrEmpty(settings.DownloadFolder) ? null : settings.DownloadFolder;

        builder.Services.AddSingleton<PlatformService>(platform);
        // One object is registered under both types, so either resolves to the same instance.
        builder.Services.AddSingleton<IPlatform>(platform);
        builder.Services.AddSingleton<LicenseService>(sp => new AndroidLicenseService(sp.GetRequiredService<IPlatform>()));
        builder.Services.AddSingleton<SettingsStore>(settingsStore);
        builder.Services.AddSingleton<AppSettings>(settings);
        builder.Services.AddSingleton<DownloadStore>(sp => new DownloadStore(sp.GetRequiredService<IPlatform>().DataDirectory));
        // This factory runs on the first resolve; as a singleton it subscribes only once, after
        // which AppState.RequestSave also calls BackupSession.
        builder.Services.AddSingleton<TelegramService>(sp =>
        {
            var tg = new TelegramService(sp.GetRequiredService<IPlatform>(), sp.GetRequiredService<AppSettings>());
            // Whenever the UI asks to save, also back up the Telegram session.
            AppState.SaveNow += tg.BackupSession;
            return tg;
        });
        // Transient: each resolve creates a new page.
        builder.Services.AddTransient<DownloadPage>();
        builder.Services.AddTransient<LicensePage>();
        builder.Services.AddTransient<SettingsPage>();

        // Modern rounded dark fields.
        EntryHandler.Mapper.AppendToMapping("ModernField", (handler, view) =>
        {
            var bg = new GradientDrawable();
            bg.SetCornerRadius(12f);
            bg.SetColor(global::Android.Graphics.Color.Rgb(33, 38, 45));
            bg.SetStroke(1, global::Android.Graphics.Color.Rgb(38, 48, 65));
            handler.PlatformView.Background = bg;
            // Android's SetPadding takes pixels, not density-independent units.
            handler.PlatformView.SetPadding(16, 0, 16, 0);
        });
        // Same background as Entry fields, without the padding.
        PickerHandler.Mapper.AppendToMapping("ModernField", (handler, view) =>
        {
            var bg = new GradientDrawable();
            bg.SetCornerRadius(12f);
            bg.SetColor(global::Android.Graphics.Color.Rgb(33, 38, 45));
            bg.SetStroke(1, global::Android.Graphics.Color.Rgb(38, 48, 65));
            handler.PlatformView.Background = bg;
        });

        return builder.Build();
    }
}
