using Android.App;
using Android.Content;
using Android.OS;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;

namespace TelegramDownloader.Android;

/// <summary>
/// Listing these changes keeps the activity alive on rotation, theme or density change instead of
/// recreating it and rerunning the integrity gate.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true,
    ConfigurationChanges = global::Android.Content.PM.ConfigChanges.ScreenSize
                         | global::Android.Content.PM.ConfigChanges.Orientation
                         | global::Android.Content.PM.ConfigChanges.UiMode
                         | global::Android.Content.PM.ConfigChanges.ScreenLayout
                         | global::Android.Content.PM.ConfigChanges.SmallestScreenSize
                         | global::Android.Content.PM.ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        // Integrity gate: if the app was modified, don't let it be used.
        if (MainApplication.Blocked)
        {
            // Android requires the call through to base.OnCreate; the window it builds stays behind
            // this dialog, which cannot be cancelled.
            base.OnCreate(savedInstanceState);
            var d = new AlertDialog.Builder(this);
            d.SetTitle("Security check failed");
            d.SetMessage("This copy of Telegram Downloader has been modified. Please install the official version.");
            d.SetCancelable(false);
            // Killing the process after finishing the task keeps nothing of the modified copy
            // running in the background.
            d.SetPositiveButton("Exit", (_, _) => { FinishAndRemoveTask(); Process.KillProcess(Process.MyPid()); });
            d.Show();
            return;
        }
        base.OnCreate(savedInstanceState);
    }

    public const int FolderPickCode = 4242;
    /// <summary>
    /// Completed with the picked folder URI, or null when the picker is cancelled or returns no
    /// data.
    /// </summary>
    public static TaskCompletionSource<string?>? FolderPickTcs;
    public static bool AppVisible;   // true while the app is in the foreground

    protected override void OnResume()
    {
        base.OnResume();
        AppVisible = true;
        // If an update was downloaded earlier (e.g. while the app was in the background), offer it now.
        PlatformService.OpenStagedUpdateIfAny();
    }

    protected override void OnPause()
    {
        base.OnPause();
        AppVisible = false;
    }

    protected override void OnActivityResult(int requestCode, global::Android.App.Result resultCode, Intent? data)
    {
        if (requestCode == FolderPickCode)
        {
            var uri = data?.Data;
            if (resultCode == global::Android.App.Result.Ok && uri != null)
            {
                // A persistable grant keeps access to the folder after restart; failure is ignored
                // and the URI is still returned.
                try { ContentResolver!.TakePersistableUriPermission(uri, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission); } catch { }
                FolderPickTcs?.TrySetResult(uri.ToString());
            }
            else FolderPickTcs?.TrySetResult(null);
            return;
        }
        // Only results that are not folder picks reach the base class.
        base.OnActivityResult(requestCode, resultCode, data);
    }
}
