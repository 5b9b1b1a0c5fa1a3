/*
 * Runs downloads under an Android foreground service so the process keeps going while the app is
 * in the background. OnCreate publishes the running service through the static Instance, registers
 * the notification channel and takes a partial wake lock. OnStartCommand then either promotes the
 * service to the foreground or, for a "STOP" action, shuts it down. Callers reach Instance to post
 * throttled progress, then call Complete or Stop. Both end the foreground state and stop the
 * service, and OnDestroy releases the wake lock.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace TelegramDownloader.Android;

/// <summary>
/// Foreground service that keeps the app alive (shows a progress notification + a partial wake-lock)
/// while downloads run in the background.
/// </summary>
[Service(Enabled = true, Exported = false, ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeDataSync)]
public class DownloadService : global::Android.App.Service
{
    /// <summary>
    /// On Android 8 and later, MakeNotification builds against this channel id, so it must match
    /// the id CreateChannel registers.
    /// </summary>
    public const string ChannelId = "download_progress";
    /// <summary>
    /// Progress updates reuse the foreground notification's id so Notify replaces it in place;
    /// Complete uses NotificationId + 1.
    /// </summary>
    public const int NotificationId = 9001;
    /// <summary>
    /// Set in OnCreate and cleared in OnDestroy, so callers reach it with a null check.
    /// </summary>
    public static DownloadService? Instance { get; private set; }

    PowerManager.WakeLock? _wakeLock;
    /// <summary>
    /// Ticks of the last posted progress; starting at 0 lets the first update through.
    /// </summary>
    long _lastNotify;

    public override void OnCreate()
    {
        base.OnCreate();
        Instance = this;
        CreateChannel();
        try
        {
            // Any failure here is swallowed and the service runs without a wake lock.
            var pm = (PowerManager)GetSystemService(Context.PowerService)!;
            _wakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "TDL:download");
            // The 6-hour timeout releases the lock even if the service is never destroyed.
            _wakeLock?.Acquire(6 * 60 * 60 * 1000L);
        }
        catch { }
    }

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        if (intent?.Action == "STOP")
        {
            StopForeground(true);
            StopSelf();
            return StartCommandResult.NotSticky;
        }
        // A pct of -1 shows plain text with no progress bar.
        StartForeground(NotificationId, MakeNotification("Preparing downloads…", -1));
        return StartCommandResult.NotSticky;
    }

    public override IBinder? OnBind(Intent? intent) => null;

    public override void OnDestroy()
    {
        // Cleared only while it still points at this instance.
        if (Instance == this) Instance = null;
        if (_wakeLock != null)
        {
            try { _wakeLock.Release(); } catch { }
            try { _wakeLock.Dispose(); } catch { }
            _wakeLock = null;
        }
        base.OnDestroy();
    }

    public static void CreateChannel()
    {
        var ctx = global::Android.App.Application.Context;
        // Notification channels exist only from Android 8 (O); older versions skip this.
        if (Build.VERSION.SdkInt < BuildVersionCodes.O) return;
        var nm = (NotificationManager)ctx.GetSystemService(Context.NotificationService)!;
        var ch = new NotificationChannel(ChannelId, "Download progress", NotificationImportance.Low)
        { Description = "Shows the current Telegram download" };
        nm.CreateNotificationChannel(ch);
    }

    static Notification MakeNotification(string text, int pct)
    {
        var ctx = global::Android.App.Application.Context;
        var launch = ctx.PackageManager!.GetLaunchIntentForPackage(ctx.PackageName!);
        // pi stays null when the package has no launch intent.
        var pi = launch != null ? PendingIntent.GetActivity(ctx, 0, launch, PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent) : null;
        // GetIdentifier returns 0 when no such resource exists, which selects the system default
        // icon below.
        var iconId = ctx.Resources!.GetIdentifier("appicon", "mipmap", ctx.PackageName);
        var b = Build.VERSION.SdkInt >= BuildVersionCodes.O
            ? new Notification.Builder(ctx, ChannelId)
            : new Notification.Builder(ctx);
        b.SetSmallIcon(iconId != 0 ? iconId : global::Android.Resource.Drawable.SymDefAppIcon)
         .SetContentTitle("Telegram Downloader")
         .SetContentText(text)
         .SetOngoing(true)
         .SetContentIntent(pi!);
        if (pct >= 0)
        {
            b.SetProgress(100, Math.Clamp(pct, 0, 100), false);
            // The text gets the unclamped value: received 250 of total 1000 gives pct 25 and
            // "Downloading x… 25%".
            b.SetContentText(text + $" {pct}%");
        }
        if (Build.VERSION.SdkInt < BuildVersionCodes.O) b.SetPriority((int)NotificationPriority.Low);
        return b.Build()!;
    }

    /// <summary>Called for each progress chunk; updates the notification at most ~2x/sec.</summary>
    public void UpdateProgress(string fileName, long received, long total)
    {
        var now = DateTime.UtcNow.Ticks;
        // 500 ms is 5,000,000 ticks; calls inside that window are dropped, so the final chunk may
        // not be shown.
        if (now - _lastNotify < TimeSpan.FromMilliseconds(500).Ticks) return;
        _lastNotify = now;
        // A zero or unknown total shows 0%.
        int pct = total > 0 ? (int)(received * 100 / total) : 0;
        var nm = (NotificationManager)GetSystemService(Context.NotificationService)!;
        nm.Notify(NotificationId, MakeNotification("Downloading " + fileName + "…", pct));
    }

    public void Complete(int ok, int fail)
    {
        // The foreground notification is removed first, and the "Done" message gets an id of its own,
        // so that removal, which Android may carry out later, cannot hide it.
        StopForeground(true);
        try
        {
            var nm = (NotificationManager)GetSystemService(Context.NotificationService)!;
            // For example, ok 3 and fail 1 give "Done: 3 ok, 1 failed".
            var title = fail > 0 ? $"Done: {ok} ok, {fail} failed" : $"Done: {ok} file(s) downloaded";
            nm.Notify(NotificationId + 1, MakeNotification(title, -1));
        }
        catch { }
        StopSelf();
    }

    /// <summary>
    /// Ends the service without posting a completion notification.
    /// </summary>
    public void Stop()
    {
        StopForeground(true);
        StopSelf();
    }
}
