/*
 * Implements the Core platform interface on Android: device fingerprint, text prompts,
 * download-folder picking, settings encryption, self-update staging and saving downloads. An
 * update is copied into FilesDir/updates as app-update.apk, then marked ready by the static
 * StagedUpdateReady flag and a .ready file. OpenStagedUpdateIfAny opens the installer only when
 * all three markers are present, and CleanupStaleUpdate removes an unpaired file at process start.
 * Downloads go first to a user-picked document tree when DownloadFolderUri is set, otherwise to
 * MediaStore Downloads on Android 10+ or the app-specific external Downloads directory. Protect
 * and Unprotect use AES-GCM with a PBKDF2 key derived once and cached in a static field.
 */
using System.Security.Cryptography;
using TelegramDownloader.Core;

namespace TelegramDownloader.Android;

public class PlatformService : IPlatform
{
    public Action<long, long>? OnDownloadProgress { get; set; }

    ///<summary>SHA-256 of the release signing certificate. Builds resigned with a new key fail this check.</summary>
    private const string ExpectedCertSha256 = "b7430de4872a95877a2aab591511db292d1f046d2ecc46c12e40074a9b8764f4";

    /// <summary>
    /// SHA-256 hashes the first signing certificate's bytes and compares the lowercase hex
    /// ordinally with the constant; a package with no signatures, or any exception, gives false.
    /// </summary>
    public static bool VerifyAppSignature()
    {
        try
        {
            var ctx = global::Android.App.Application.Context;
            var pkg = ctx.PackageManager!.GetPackageInfo(ctx.PackageName!, global::Android.Content.PM.PackageInfoFlags.Signatures)!;
            var certs = pkg.Signatures;
            if (certs == null || certs.Count == 0) return false;
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certs[0].ToByteArray())).ToLowerInvariant();
            return hash.Equals(ExpectedCertSha256, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    public string DataDirectory
    {
        get
        {
            // Throws instead of returning null, so callers always receive a usable path or an
            // exception.
            return global::Android.App.Application.Context.FilesDir?.AbsolutePath
                   ?? throw new InvalidOperationException("no files dir");
        }
    }

    /// <summary>
    /// Builds "TDL|", the Android ID, "|" and the build fingerprint, hashes the UTF-8 bytes with
    /// SHA-256 and returns 64 lowercase hex characters; a missing part becomes empty rather than
    /// failing the call.
    /// </summary>
    public string GetFingerprint()
    {
        var ctx = global::Android.App.Application.Context;
        var androidId = "";
        try { androidId = global::Android.Provider.Settings.Secure.GetString(ctx.ContentResolver, "android_id") ?? ""; } catch { }
        var fp = global::Android.OS.Build.Fingerprint ?? "";
        var input = "TDL|" + androidId + "|" + fp;
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public async Task<string?> PromptAsync(string message)
    {
        // The prompt must be shown on the UI thread, so the whole lookup and dialog run there;
        // with no window page the result is null, and Cancel also yields null.
        return await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null) return null;
            return await page.DisplayPromptAsync("Telegram", message, "OK", "Cancel", keyboard: Microsoft.Maui.Keyboard.Text);
        });
    }

    ///<summary>Stages the downloaded APK in app-private storage and returns immediately;
    ///the installer is opened right away when the app is visible.</summary>
    public Task InstallUpdateAsync(string downloadedFilePath)
    {
        try
        {
            // Creates the updates folder under FilesDir if needed, so the staged copy lives in
            // app-private storage.
            var dir = new global::Java.IO.File(global::Android.App.Application.Context.FilesDir, "updates");
            dir.Mkdirs();
            var staged = new global::Java.IO.File(dir, "app-update.apk");
            using (var src = new global::Java.IO.FileInputStream(downloadedFilePath))
            using (var dst = new global::Java.IO.FileOutputStream(staged))
            {
                // Copies in 64 KiB chunks until Read returns no bytes.
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = src.Read(buffer)) > 0) dst.Write(buffer, 0, read);
            }
            // The downloaded source is removed after the copy; a failed delete is ignored.
            try { new global::Java.IO.File(downloadedFilePath).Delete(); } catch { }

            // The flags are set only after the APK is fully written, so CleanupStaleUpdate treats
            // an APK without .ready as an unfinished copy.
            StagedUpdateReady = true;
            // Durable "ready" flag next to the staged APK.
            try { new global::Java.IO.File(dir, ".ready").CreateNewFile(); } catch { }

            // When the app is in front, open the installer right away.
            if (MainActivity.AppVisible)
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(OpenStagedUpdateIfAny);
        }
        catch (Exception ex) { MainApplication.LogCrash(ex); }
        // Any failure is logged instead of thrown, so the returned task always completes
        // successfully.
        return Task.CompletedTask;
    }

    /// <summary>
    /// In-memory marker that is false in every new process; OpenStagedUpdateIfAny also needs it,
    /// not only the files on disk.
    /// </summary>
    public static bool StagedUpdateReady;

    /// <summary>
    /// Cache for GetSettingsKey so the costly derivation runs at most once per process.
    /// </summary>
    private static byte[]? _settingsKey;

    ///<summary>Opens the installer for a staged update once.</summary>
    public static void OpenStagedUpdateIfAny()
    {
        try
        {
            var dir = new global::Java.IO.File(global::Android.App.Application.Context.FilesDir, "updates");
            var staged = new global::Java.IO.File(dir, "app-update.apk");
            var readyFlag = new global::Java.IO.File(dir, ".ready");
            // Requires the memory flag, the .ready file and the APK together; if any one is
            // missing nothing happens.
            if (!StagedUpdateReady || !readyFlag.Exists() || !staged.Exists()) return;
            if (TryOpenInstaller(staged))
            {
                // Cleared only after the installer started, so a failed start leaves everything
                // for the next attempt.
                StagedUpdateReady = false;
                try { readyFlag.Delete(); } catch { }
            }
            // Otherwise keep staged and flag so the next open retries.
        }
        catch (Exception ex) { MainApplication.LogCrash(ex); }
    }

    ///<summary>Process start: scrubs anything an older/crashed run left behind — only the
    ///complete .ready pair is kept; orphans are deleted.</summary>
    public static void CleanupStaleUpdate()
    {
        try
        {
            var dir = new global::Java.IO.File(global::Android.App.Application.Context.FilesDir, "updates");
            var staged = new global::Java.IO.File(dir, "app-update.apk");
            var readyFlag = new global::Java.IO.File(dir, ".ready");
            // Runs before the second check, so once an unflagged APK is deleted the flag check
            // that follows finds nothing to do.
            if (staged.Exists() && !readyFlag.Exists()) staged.Delete();      // incomplete publish
            if (!staged.Exists() && readyFlag.Exists()) readyFlag.Delete();   // orphan flag
        }
        catch { }
    }

    public Task InstallPendingUpdateAsync()
    {
        // OpenStagedUpdateIfAny checks the flag again together with the files.
        if (StagedUpdateReady) OpenStagedUpdateIfAny();
        return Task.CompletedTask;
    }

    // Set to the application's own 16-byte salt.
    private static readonly byte[] SettingsSalt = [ 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 ];

    /// <summary>
    /// Opens the staged APK with the system package installer. Uses the current foreground
    /// activity when there is one; otherwise falls back to the application context and
    /// starts the installer in a new task.
    /// </summary>
    private static bool TryOpenInstaller(global::Java.IO.File apk)
    {
        try
        {
            var appCtx = global::Android.App.Application.Context;
            var fg = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            // A finishing activity is not used, because starting the installer from it may fail.
            var useForeground = fg is not null && !fg.IsFinishing;
            var ctx = useForeground ? fg! : appCtx;

            // FileProvider.GetUriForFile throws unless a provider with this package-name-based
            // authority is set up to cover the updates folder.
            var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(ctx, ctx.PackageName + ".fileprovider", apk);
            var intent = new global::Android.Content.Intent(global::Android.Content.Intent.ActionView);
            intent.SetDataAndType(uri, "application/vnd.android.package-archive");
            // The installer reads the APK through the content URI, so it needs this temporary read
            // grant.
            intent.AddFlags(global::Android.Content.ActivityFlags.GrantReadUriPermission);
            // Starting an activity from a non-activity context requires NewTask.
            if (!useForeground) intent.AddFlags(global::Android.Content.ActivityFlags.NewTask);
            ctx.StartActivity(intent);
            // True means the installer was launched, not that the update was installed.
            return true;
        }
        catch (Exception ex) { MainApplication.LogCrash(ex); return false; }
    }

    public Task<string?> PickDownloadFolderAsync()
    {
        var tcs = new TaskCompletionSource<string?>();
        // MainActivity completes this source when its FolderPickCode request returns; a second pick
        // replaces the earlier source.
        MainActivity.FolderPickTcs = tcs;

        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        // With no current activity there is nothing to show the picker from, so the task completes
        // with null at once.
        if (activity is null) { tcs.TrySetResult(null); return tcs.Task; }

        var intent = new global::Android.Content.Intent(global::Android.Content.Intent.ActionOpenDocumentTree);
        // Asks for read, write and persistable grants on the tree the user chooses.
        intent.AddFlags(
            global::Android.Content.ActivityFlags.GrantReadUriPermission |
            global::Android.Content.ActivityFlags.GrantWriteUriPermission |
            global::Android.Content.ActivityFlags.GrantPersistableUriPermission);
        activity.StartActivityForResult(intent, MainActivity.FolderPickCode);
        return tcs.Task;
    }

    /// <summary>
    /// Tree URI string; when not empty, DownloadExistsAsync and PublishToDownloadsAsync try it
    /// before MediaStore.
    /// </summary>
    public string? DownloadFolderUri { get; set; }
    public string? DownloadFolderName { get; set; }

    private static byte[] GetSettingsKey()
    {
        if (_settingsKey is not null) return _settingsKey;
        var ctx = global::Android.App.Application.Context;
        var androidId = "";
        try { androidId = global::Android.Provider.Settings.Secure.GetString(ctx.ContentResolver, "android_id") ?? ""; } catch { }
        // PBKDF2 with HMAC-SHA256 and 200,000 iterations over the Android ID gives a 32-byte
        // AES-256 key, so data protected under one Android ID does not decrypt under another.
        using var derive = new Rfc2898DeriveBytes(androidId, SettingsSalt, 200_000, HashAlgorithmName.SHA256);
        _settingsKey = derive.GetBytes(32);
        return _settingsKey;
    }

    public byte[]? Protect(byte[] data)
    {
        try
        {
            var key = GetSettingsKey();
            // A new random 12-byte nonce for each call, so the same plaintext encrypts differently
            // every time.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var ct = new byte[data.Length];
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(nonce, data, ct, tag);
            // Output layout is nonce, then tag, then ciphertext; Unprotect slices it in the same order.
            var output = new byte[nonce.Length + tag.Length + ct.Length];
            Array.Copy(nonce, 0, output, 0, nonce.Length);
            Array.Copy(tag, 0, output, nonce.Length, tag.Length);
            Array.Copy(ct, 0, output, nonce.Length + tag.Length, ct.Length);
            // Any exception returns null instead of throwing.
            return output;
        }
        catch { return null; }
    }

    public byte[]? Unprotect(byte[] data)
    {
        try
        {
            // Input shorter than 29 bytes gives null, so output made from empty data (exactly 28
            // bytes) is not accepted here either.
            if (data.Length < 28 + 1) return null;
            var key = GetSettingsKey();
            // For 128 bytes of input: nonce is bytes 0–11, tag 12–27, and the remaining 100 bytes
            // are ciphertext.
            var nonce = data[..12];
            var tag = data[12..28];
            var ct = data[28..];
            var pt = new byte[ct.Length];
            using var gcm = new AesGcm(key, 16);
            // A wrong key or changed bytes make Decrypt throw on the tag check, which the catch
            // turns into null.
            gcm.Decrypt(nonce, ct, tag, pt);
            return pt;
        }
        catch { return null; }
    }

    public Task<bool> DownloadExistsAsync(string fileName, string subfolder)
    {
        var context = global::Android.App.Application.Context;
        try
        {
            // Only the last path part is kept, so a name with directories cannot point outside the
            // target folder.
            var safeName = Path.GetFileName(fileName);
            if (!string.IsNullOrEmpty(DownloadFolderUri))
            {
                var treeUri = global::Android.Net.Uri.Parse(DownloadFolderUri);
                if (treeUri != null)
                {
                    var tree = AndroidX.DocumentFile.Provider.DocumentFile.FromTreeUri(context, treeUri);
                    // Once a tree is configured, its answer is final and MediaStore is not
                    // checked; only a null parse of the URI reaches the fallback.
                    if (tree == null) return Task.FromResult(false);
                    var parent = string.IsNullOrWhiteSpace(subfolder) ? tree : tree.FindFile(Sanitize(subfolder));
                    return Task.FromResult(parent?.FindFile(safeName) is not null);
                }
            }
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Q)
            {
                // MediaStore stores RelativePath with a trailing slash, e.g. "Download/" or
                // "Download/Chan/", so the query value is built to match that form exactly.
                var dir = global::Android.OS.Environment.DirectoryDownloads + "/" + (string.IsNullOrWhiteSpace(subfolder) ? "" : Sanitize(subfolder) + "/");
                string[] proj = [global::Android.Provider.MediaStore.IMediaColumns.DisplayName];
                using var c = context.ContentResolver!.Query(
                    global::Android.Provider.MediaStore.Downloads.ExternalContentUri!,
                    proj, $"{(global::Android.Provider.MediaStore.IMediaColumns.DisplayName)}=? AND {(global::Android.Provider.MediaStore.IMediaColumns.RelativePath)}=?",
                    [safeName, dir], null);
                // Finds only entries indexed in MediaStore Downloads with the same display name
                // and relative path.
                return Task.FromResult(c is not null && c.Count > 0);
            }
            else
            {
                // Before Android 10 the check looks in the app-specific external Downloads
                // directory, the same place WriteToMediaStore writes to.
                var root = context.GetExternalFilesDir(global::Android.OS.Environment.DirectoryDownloads);
                var dir = new global::Java.IO.File(root, string.IsNullOrWhiteSpace(subfolder) ? "" : Sanitize(subfolder));
                return Task.FromResult(dir is not null && new global::Java.IO.File(dir, safeName).Exists());
            }
        }
        catch { return Task.FromResult(false); }
    }

    public async Task<string?> PublishToDownloadsAsync(string fileName, string sourcePath, string subfolder)
    {
        var context = global::Android.App.Application.Context;
        // Folder is empty or ends in "/", so folder + fileName gives for example "Chan/video.mp4".
        var folder = string.IsNullOrWhiteSpace(subfolder) ? "" : Sanitize(subfolder) + "/";
        fileName = Path.GetFileName(fileName);

        if (!string.IsNullOrEmpty(DownloadFolderUri))
        {
            try
            {
                var treeUri = global::Android.Net.Uri.Parse(DownloadFolderUri);
                if (treeUri != null)
                {
                    var written = WriteToTree(context, treeUri, folder + fileName, sourcePath);
                    if (written is not null) return written;
                    // A null result is logged by appending one line straight to crash.log, then
                    // the fallback below runs.
                    try { System.IO.File.AppendAllText(System.IO.Path.Combine(context.FilesDir!.AbsolutePath, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SAF write returned null for {treeUri}\n"); } catch { }
                }
            }
            catch (Exception ex) { try { System.IO.File.AppendAllText(System.IO.Path.Combine(context.FilesDir!.AbsolutePath, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SAF write failed: {ex}\n"); } catch { } }
        }

        // No folder picked (or picked but unusable): fall back to MediaStore/private storage.
        // Returns null only when that fallback itself fails.
        return await WriteToMediaStore(context, fileName, sourcePath, folder);
    }

    static string Sanitize(string s)
    {
        // For example "a/b:c" becomes "a_b_c"; the second loop also covers characters the platform
        // list may not include.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        foreach (var c in @":/\*?""<>|") s = s.Replace(c, '_');
        // If cleaning leaves only whitespace, "Channel" is used, so a folder name is never empty.
        return string.IsNullOrWhiteSpace(s) ? "Channel" : s.Trim();
    }

    private async Task<string?> WriteToMediaStore(global::Android.Content.Context context, string fileName, string sourcePath, string folder)
    {
        try
        {
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Q)
            {
                var values = new global::Android.Content.ContentValues();
                values.Put(global::Android.Provider.MediaStore.IMediaColumns.DisplayName, fileName);
                var ext = Path.GetExtension(fileName).TrimStart('.');
                // An unknown or missing extension falls back to application/octet-stream.
                var mime = ext.Length > 0 ? global::Android.Webkit.MimeTypeMap.Singleton?.GetMimeTypeFromExtension(ext) : null;
                values.Put(global::Android.Provider.MediaStore.IMediaColumns.MimeType, mime ?? "application/octet-stream");
                values.Put(global::Android.Provider.MediaStore.IMediaColumns.RelativePath,
                    global::Android.OS.Environment.DirectoryDownloads + "/" + folder);

                // Inserting the row creates the MediaStore entry first; its URI is then opened for
                // writing the bytes.
                var uri = context.ContentResolver!.Insert(global::Android.Provider.MediaStore.Downloads.ExternalContentUri!, values);
                if (uri is null) return null;
                using var outStream = context.ContentResolver.OpenOutputStream(uri);
                using var src = new global::Java.IO.FileInputStream(sourcePath);
                if (outStream is null) return null;
                var b = new byte[64 * 1024];
                int n;
                while ((n = src.Read(b)) > 0) outStream.Write(b, 0, n);
                // Returns a readable label built from the folder and name, not a filesystem path.
                return "Downloads/" + folder + fileName;
            }
            else
            {
                var dir = new global::Java.IO.File(context.GetExternalFilesDir(global::Android.OS.Environment.DirectoryDownloads), folder);
                dir.Mkdirs();
                var dest = new global::Java.IO.File(dir, fileName);
                using var src = new global::Java.IO.FileInputStream(sourcePath);
                using var dst = new global::Java.IO.FileOutputStream(dest);
                var b = new byte[64 * 1024];
                int n;
                while ((n = src.Read(b)) > 0) dst.Write(b, 0, n);
                // On older versions the absolute path of the written file is returned.
                return dest.AbsolutePath;
            }
        }
        catch { return null; }
    }

    // Writes via the user-chosen tree URI. Returns a friendly display path, or null on failure.
    private static string? WriteToTree(global::Android.Content.Context context, global::Android.Net.Uri treeUri, string relativePath, string sourcePath)
    {
        var resolver = context.ContentResolver!;
        var tree = AndroidX.DocumentFile.Provider.DocumentFile.FromTreeUri(context, treeUri);
        // Null is returned when the tree cannot be opened or is not writable, letting the caller
        // fall back.
        if (tree is null || !tree.CanWrite()) return null;

        // For "Chan/video.mp4" the parts are "Chan" and "video.mp4"; all parts but the last are
        // folders, and with no folder the loop runs zero times.
        var parts = relativePath.Split('/');
        var fileName = parts[^1];

        var parent = tree;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            var next = FindOrCreateDirDoc(parent, parts[i]);
            if (next is null) return null;
            parent = next;
        }

        var ext = Path.GetExtension(fileName).TrimStart('.');
        var mime = ext.Length > 0
            ? global::Android.Webkit.MimeTypeMap.Singleton?.GetMimeTypeFromExtension(ext)
            : null;

        // The MIME type is worked out from the extension the same way as in WriteToMediaStore.
        var fileDoc = parent.CreateFile(mime ?? "application/octet-stream", fileName);
        if (fileDoc?.Uri is null) return null;

        using var outStream = resolver.OpenOutputStream(fileDoc.Uri);
        using var src = new global::Java.IO.FileInputStream(sourcePath);
        if (outStream is null) return null;
        var b = new byte[64 * 1024];
        int n;
        while ((n = src.Read(b)) > 0) outStream.Write(b, 0, n);

        // Returns the relative path passed in, as the display value, not the document URI.
        return relativePath;
    }

    private static AndroidX.DocumentFile.Provider.DocumentFile? FindOrCreateDirDoc(
        AndroidX.DocumentFile.Provider.DocumentFile parent, string name)
    {
        // An existing entry is reused only if it is a directory; otherwise a new directory is
        // requested, and a null result stops the write.
        var existing = parent.FindFile(name);
        if (existing is not null && existing.IsDirectory) return existing;
        return parent.CreateDirectory(name);
    }
}
