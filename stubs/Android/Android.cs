// Stand-in for Android and AndroidX: only the members the app calls, doing their work on this machine.
// The device is one folder (ANDROID_DEVICE_DIR, default <temp>/android-device): files/ and cache/ are the
// app's FilesDir and CacheDir, the rest is shared storage (Download/...). The system UI is the console.
using System.Security.Cryptography;

namespace Android
{
    static class DeviceFolder
    {
        public static string Root => Directory.CreateDirectory(System.Environment.GetEnvironmentVariable("ANDROID_DEVICE_DIR")
            ?? Path.Combine(Path.GetTempPath(), "android-device")).FullName;
        public static string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        // A content URI here is content://<authority><absolute path of the file on this machine>.
        public static Net.Uri UriOf(string authority, string path) => Net.Uri.Parse($"content://{authority}{Path.GetFullPath(path)}")!;
        public static string PathOf(Net.Uri uri) { var s = uri.ToString(); return s[s.IndexOf('/', "content://".Length)..]; }
    }

    public static class Resource { public static class Drawable { public const int SymDefAppIcon = 17301651; } }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;

    public sealed class ApplicationAttribute : Attribute { public string? Label, Icon, RoundIcon; public bool SupportsRtl; }
    public sealed class ActivityAttribute : Attribute { public string? Theme; public bool MainLauncher; public Content.PM.ConfigChanges ConfigurationChanges; }
    public sealed class ServiceAttribute : Attribute { public bool Enabled, Exported; public Content.PM.ForegroundService ForegroundServiceType; }

    public enum Result { Canceled = 0, Ok = -1 }
    public enum StartCommandResult { NotSticky = 2 }
    public enum StartCommandFlags { }
    public enum NotificationImportance { Low = 2 }
    public enum NotificationPriority { Low = -1 }
    [Flags] public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000 }

    public class Application : Context
    {
        public static Context Context { get; private set; } = null!;
        public Application(nint handle, Runtime.JniHandleOwnership transfer) => Context = this;
        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        public bool IsFinishing { get; private set; }
        bool _createCalled;
        protected virtual void OnCreate(Bundle? savedInstanceState) => _createCalled = true;
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }
        /// <summary>The activity last created or resumed, MAUI's current activity.</summary>
        internal static Activity? Current;
        /// <summary>As on Android, an activity whose OnCreate does not call through to the base crashes.</summary>
        public void PerformCreate(Bundle? savedInstanceState)
        {
            Current = this;
            OnCreate(savedInstanceState);
            if (!_createCalled) throw new InvalidOperationException($"Activity {GetType()} did not call through to base.OnCreate()");
        }
        public void PerformResume() { Current = this; OnResume(); }
        public void FinishAndRemoveTask() => IsFinishing = true;

        /// <summary>The folder picker: reads a folder (under the device folder unless absolute); blank cancels.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Console.Write("Pick a folder (blank cancels): ");
            var folder = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(folder)) { OnActivityResult(requestCode, Result.Canceled, null); return; }
            var path = Directory.CreateDirectory(Path.Combine(DeviceFolder.Root, folder)).FullName;
            OnActivityResult(requestCode, Result.Ok, new Intent(intent.Action) { Data = DeviceFolder.UriOf("com.android.externalstorage.documents", path) });
        }
    }

    public abstract class Service : Context
    {
        internal static readonly Dictionary<Type, Service> Running = [];
        int _foregroundId;
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;
        public abstract IBinder? OnBind(Intent? intent);
        public virtual void OnDestroy() { }
        public void StartForeground(int id, Notification notification)
        {
            new NotificationManager().Notify(id, notification);
            _foregroundId = id;
        }
        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && _foregroundId != 0) new NotificationManager().Cancel(_foregroundId);
            _foregroundId = 0;
        }
        /// <summary>As on Android, a service stopped in the foreground loses its notification.</summary>
        public void StopSelf()
        {
            if (!Running.Remove(GetType())) return;
            StopForeground(true);
            OnDestroy();
        }
    }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string? name, NotificationImportance importance) { }
        public string? Description { get; set; }
    }

    public class NotificationManager
    {
        /// <summary>
        /// Does nothing here, while Android registers the channel, without which notifications
        /// posted to it are not shown from API 26 on.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }
        public void Notify(int id, Notification notification) => Console.WriteLine($"[notification {id}] {notification.Title}: {notification.Text}");
        public void Cancel(int id) => Console.WriteLine($"[notification {id} removed]");
    }

    public class Notification
    {
        internal string? Title, Text;

        public class Builder
        {
            readonly Notification _notification = new();
            public Builder(Context context, string channelId) { }
            public Builder(Context context) { }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentTitle(string? title) { _notification.Title = title; return this; }
            public Builder SetContentText(string? text) { _notification.Text = text; return this; }
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetContentIntent(PendingIntent? intent) => this;
            /// <summary>
            /// Progress is dropped here, unlike Android, which draws a progress bar in the
            /// notification.
            /// </summary>
            public Builder SetProgress(int max, int progress, bool indeterminate) => this;
            public Builder SetPriority(int priority) => this;
            public Notification? Build() => _notification;
        }
    }

    public class PendingIntent
    {
        public static PendingIntent? GetActivity(Context? context, int requestCode, Intent? intent, PendingIntentFlags flags) => new();
    }

    public class AlertDialog
    {
        public class Builder
        {
            string? _title, _message, _button;
            EventHandler<DialogClickEventArgs>? _onClick;
            public Builder(Context context) { }
            public Builder SetTitle(string? title) { _title = title; return this; }
            public Builder SetMessage(string? message) { _message = message; return this; }
            public Builder SetCancelable(bool cancelable) => this;
            public Builder SetPositiveButton(string? text, EventHandler<DialogClickEventArgs> handler) { _button = text; _onClick = handler; return this; }
            /// <summary>Enter presses the button; the end of input leaves the dialog open.</summary>
            public void Show()
            {
                Console.WriteLine($"{_title}\n{_message}\n[{_button}] (Enter)");
                if (Console.ReadLine() != null) _onClick?.Invoke(this, new DialogClickEventArgs());
            }
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string NotificationService = "notification", PowerService = "power";
        static int _startId;

        public PM.PackageManager? PackageManager => new();
        /// <summary>
        /// Taken from the app assembly's lowercased name here, while Android returns the package
        /// name declared in the manifest.
        /// </summary>
        public string? PackageName => App.Application.Context.GetType().Assembly.GetName().Name!.ToLowerInvariant();
        public Res.Resources? Resources => new();
        public Java.IO.File? FilesDir => new(DeviceFolder.Dir("files"));
        public Java.IO.File? CacheDir => new(DeviceFolder.Dir("cache"));
        public ContentResolver? ContentResolver => new();
        public Java.IO.File? GetExternalFilesDir(string? type) => new(DeviceFolder.Dir(Path.Combine("Android/data", PackageName!, "files", type ?? "")));
        public object? GetSystemService(string name) => name switch
        {
            NotificationService => new App.NotificationManager(),
            PowerService => new OS.PowerManager(),
            _ => null,
        };

        /// <summary>Only the package installer is started here.</summary>
        public void StartActivity(Intent intent) => Console.WriteLine($"Package installer opens {intent.Data} ({intent.Type})");
        /// <summary>
        /// A plain start here. Android also requires the service to call StartForeground soon
        /// after, or it stops the app.
        /// </summary>
        public void StartForegroundService(Intent service) => StartService(service);
        /// <summary>
        /// Here the service is created and OnStartCommand runs synchronously on the caller's
        /// thread, while Android delivers these calls later on its main thread.
        /// </summary>
        public void StartService(Intent service)
        {
            var type = service.Component!;
            if (!App.Service.Running.TryGetValue(type, out var running))
            {
                App.Service.Running[type] = running = (App.Service)Activator.CreateInstance(type)!;
                running.OnCreate();
            }
            running.OnStartCommand(service, default, ++_startId);
        }
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, GrantWriteUriPermission = 2, GrantPersistableUriPermission = 0x40, NewTask = 0x10000000 }

    public class DialogClickEventArgs : EventArgs { }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW", ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";
        public Intent(string? action) => Action = action;
        public Intent(Context packageContext, Type type) => Component = type;
        public string? Action { get; }
        internal Type? Component { get; }
        public Net.Uri? Data { get; set; }
        public string? Type { get; private set; }
        public Intent SetDataAndType(Net.Uri? data, string? type) { Data = data; Type = type; return this; }
        /// <summary>
        /// Flags are ignored here, while Android keeps them on the intent.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags) => this;
    }

    public class ContentValues : Dictionary<string, string?>
    {
        public void Put(string key, string? value) => this[key] = value;
    }

    public class ContentResolver
    {
        /// <summary>
        /// Does nothing here. Android throws SecurityException when the URI was not granted with a
        /// persistable permission.
        /// </summary>
        public void TakePersistableUriPermission(Net.Uri uri, ActivityFlags modeFlags) { }

        /// <summary>Answers "_display_name=? AND relative_path=?" over the downloads; as MediaStore stores
        /// relative paths with a trailing slash, only that form matches.</summary>
        public Database.ICursor? Query(Net.Uri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder)
            => new Cursor(selectionArgs![1].EndsWith('/') && File.Exists(Path.Combine(DeviceFolder.Root, selectionArgs[1], selectionArgs[0])) ? 1 : 0);

        public Net.Uri? Insert(Net.Uri url, ContentValues? values)
        {
            var path = Path.Combine(DeviceFolder.Dir(values!["relative_path"]!), values["_display_name"]!);
            File.Create(path).Dispose();
            return DeviceFolder.UriOf("media", path);
        }

        public Stream? OpenOutputStream(Net.Uri uri) => File.Create(DeviceFolder.PathOf(uri));

        sealed class Cursor(int count) : Database.ICursor
        {
            public int Count => count;
            public void Dispose() { }
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }
    public enum ForegroundService { TypeDataSync = 1 }
    public enum PackageInfoFlags { Signatures = 64 }

    public class PackageManager
    {
        /// <summary>No release signature; the version is the app assembly's.</summary>
        public PackageInfo? GetPackageInfo(string packageName, PackageInfoFlags flags)
            => new() { VersionName = App.Application.Context.GetType().Assembly.GetName().Version?.ToString(3) };
        public Intent? GetLaunchIntentForPackage(string packageName) => new("android.intent.action.MAIN");
    }

    public class PackageInfo
    {
        public IList<Signature>? Signatures { get; } = [];
        public string? VersionName { get; init; }
    }

    public class Signature { public byte[] ToByteArray() => []; }
}

namespace Android.Content.Res
{
    /// <summary>
    /// Always 0 here. Android gives 0 only when no such resource exists.
    /// </summary>
    public class Resources { public int GetIdentifier(string name, string? defType, string? defPackage) => 0; }
}

namespace Android.Database
{
    public interface ICursor : IDisposable { int Count { get; } }
}

namespace Android.Graphics
{
    public readonly record struct Color(int Argb)
    {
        public static Color Rgb(int red, int green, int blue) => new(unchecked((int)0xFF000000) | red << 16 | green << 8 | blue);
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable { }
    public class GradientDrawable : Drawable
    {
        public void SetCornerRadius(float radius) { }
        public void SetColor(Color color) { }
        public void SetStroke(int width, Color color) { }
    }
}

namespace Android.Net
{
    public class Uri(string uriString)
    {
        /// <summary>
        /// A null string gives null here, unlike Android, which throws NullPointerException.
        /// </summary>
        public static Uri? Parse(string? uriString) => uriString is null ? null : new(uriString);
        public override string ToString() => uriString;
    }
}

namespace Android.OS
{
    public class Bundle { }
    public interface IBinder { }
    public enum BuildVersionCodes { O = 26, Q = 29 }
    public enum WakeLockFlags { Partial = 1 }

    public static class Build
    {
        public static string? Fingerprint => $"stand-in/device/device:{(int)VERSION.SdkInt}/stand-in:user/release-keys";
        public static class VERSION
        {
            /// <summary>
            /// Read from ANDROID_SDK_INT, defaulting to 34, while Android reports the device's
            /// actual API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)int.Parse(System.Environment.GetEnvironmentVariable("ANDROID_SDK_INT") ?? "34");
        }
    }

    public static class Environment { public const string DirectoryDownloads = "Download"; }

    public static class Process
    {
        public static int MyPid() => System.Environment.ProcessId;
        public static void KillProcess(int pid) => System.Diagnostics.Process.GetProcessById(pid).Kill();
    }

    public class PowerManager
    {
        public WakeLock? NewWakeLock(WakeLockFlags levelAndFlags, string? tag) => new();
        public class WakeLock : IDisposable
        {
            /// <summary>
            /// Acquire and Release do nothing here. On Android they keep the CPU running until the
            /// timeout or the release.
            /// </summary>
            public void Acquire(long timeout) { }
            public void Release() { }
            public void Dispose() { }
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            /// <summary>
            /// The name is ignored here, so every setting reads the same random id kept in the
            /// device folder, while Android returns the named setting.
            /// </summary>
            public static string? GetString(Content.ContentResolver? resolver, string? name)
            {
                var file = Path.Combine(DeviceFolder.Root, "android_id");
                if (!File.Exists(file)) File.WriteAllText(file, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)));
                return File.ReadAllText(file);
            }
        }
    }

    public static class MediaStore
    {
        public interface IMediaColumns { const string DisplayName = "_display_name", MimeType = "mime_type", RelativePath = "relative_path"; }
        public static class Downloads { public static Net.Uri? ExternalContentUri => Net.Uri.Parse("content://media/external/downloads"); }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }
    public class RaiseThrowableEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception => exception;
        public bool Handled { get; set; }
    }
    /// <summary>No Java side here, so nothing is raised.</summary>
    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs>? UnhandledExceptionRaiser { add { } remove { } }
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap
    {
        /// <summary>
        /// Types come from ASP.NET Core's extension table, so some answers can differ from
        /// Android's own map.
        /// </summary>
        static readonly Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider Types = new();
        public static MimeTypeMap? Singleton { get; } = new();
        public string? GetMimeTypeFromExtension(string? extension) => Types.TryGetContentType("." + extension, out var type) ? type : null;
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string pathname) => AbsolutePath = Path.GetFullPath(pathname);
        public File(File? parent, string child) : this(Path.Combine(parent?.AbsolutePath ?? "", child)) { }
        public string AbsolutePath { get; }
        public bool Exists() => Path.Exists(AbsolutePath);
        public bool Mkdirs() => !Exists() && Directory.CreateDirectory(AbsolutePath).Exists;
        public bool CreateNewFile()
        {
            if (Exists()) return false;
            System.IO.File.Create(AbsolutePath).Dispose();
            return true;
        }
        public bool Delete()
        {
            var existed = System.IO.File.Exists(AbsolutePath);
            // Only files are removed here, while Java's delete also removes an empty directory.
            System.IO.File.Delete(AbsolutePath);
            return existed;
        }
    }

    public class FileInputStream(string name) : IDisposable
    {
        readonly FileStream _stream = System.IO.File.OpenRead(name);
        public int Read(byte[] b) { var n = _stream.Read(b); return n == 0 ? -1 : n; }
        public void Dispose() => _stream.Dispose();
    }

    public class FileOutputStream(File file) : IDisposable
    {
        readonly FileStream _stream = System.IO.File.Create(file.AbsolutePath);
        public void Write(byte[] b, int off, int len) => _stream.Write(b, off, len);
        public void Dispose() => _stream.Dispose();
    }
}

namespace AndroidX.Core.Content
{
    public static class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
            => Android.DeviceFolder.UriOf(authority, file.AbsolutePath);
    }
}

namespace AndroidX.DocumentFile.Provider
{
    public class DocumentFile(string path)
    {
        public static DocumentFile? FromTreeUri(Android.Content.Context context, Android.Net.Uri treeUri) => new(Android.DeviceFolder.PathOf(treeUri));
        public Android.Net.Uri Uri => Android.DeviceFolder.UriOf("com.android.externalstorage.documents", path);
        public bool IsDirectory => Directory.Exists(path);
        public bool CanWrite() => IsDirectory;
        public DocumentFile? FindFile(string displayName) => Path.Exists(Path.Combine(path, displayName)) ? new(Path.Combine(path, displayName)) : null;
        public DocumentFile? CreateDirectory(string displayName) => new(Directory.CreateDirectory(Path.Combine(path, displayName)).FullName);
        /// <summary>
        /// mimeType is ignored here and the name is used as given, while Android's provider may add
        /// the extension that matches the type.
        /// </summary>
        public DocumentFile? CreateFile(string mimeType, string displayName)
        {
            var file = Path.Combine(path, displayName);
            System.IO.File.Create(file).Dispose();
            return new(file);
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant { }
}
