/*
 * Hosts the MAUI application for Android and prepares the process when it starts. OnCreate routes
 * three unhandled-exception sources into LogCrash, which adds timestamped entries to crash.log in
 * app storage. It then stores the signature check result in the static Blocked flag and clears
 * leftover staged-update files through PlatformService.
 */
using Android.App;
using Android.Content.PM;
using Android.Runtime;

namespace TelegramDownloader.Android;

[Application(Label = "@string/app_name", Icon = "@mipmap/appicon", RoundIcon = "@mipmap/appicon_round", SupportsRtl = true)]
public class MainApplication : MauiApplication
{
    public MainApplication(nint handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    // True when this APK's signing certificate doesn't match the release.
    public static bool Blocked;

    public override void OnCreate()
    {
        base.OnCreate();

        // Capture crashes to disk.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, args) => LogCrash(args.ExceptionObject as Exception ?? new Exception("unknown unhandled error"));
        // SetObserved marks the faulted task as handled after it is logged, so an unobserved task
        // exception goes no further.
        TaskScheduler.UnobservedTaskException +=
            (_, args) => { LogCrash(args.Exception); args.SetObserved(); };
        // Handled stays false, so the Java-side exception keeps propagating as usual after it is
        // written to the log.
        AndroidEnvironment.UnhandledExceptionRaiser += (_, args) => { LogCrash(args.Exception); args.Handled = false; };

        // Signature guard: flag the app when the APK is not release-signed.
        Blocked = !PlatformService.VerifyAppSignature();
        // A failed check is written to crash.log so the reason for Blocked can be read later.
        if (Blocked) LogCrash(new Exception("Signature check failed — this APK was modified."));

        // Scrub a half-published / orphan staged update.
        PlatformService.CleanupStaleUpdate();
    }

    /// <summary>
    /// Returns silently on null and swallows every I/O error, because a logging failure must not
    /// raise a new crash inside a crash handler.
    /// </summary>
    internal static void LogCrash(Exception ex)
    {
        if (ex is null) return;
        try
        {
            var ctx = global::Android.App.Application.Context;
            // Uses CacheDir when FilesDir is null.
            var f = new global::Java.IO.File(ctx.FilesDir ?? ctx.CacheDir, "crash.log");
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n";
            // The whole existing log is read and the new entry added after it, then the result is
            // written back; if the read throws, only the new entry is written.
            try { if (System.IO.File.Exists(f.AbsolutePath)) line = System.IO.File.ReadAllText(f.AbsolutePath) + line; } catch { }
            System.IO.File.WriteAllText(f.AbsolutePath, line);
        }
        catch { }
    }
}
