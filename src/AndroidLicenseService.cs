using TelegramDownloader.Core;

namespace TelegramDownloader.Android;

/// <summary>The licence service on Android: the server knows the platform as "android" and the app by the
/// installed package's version.</summary>
public class AndroidLicenseService(IPlatform platform) : LicenseService(platform)
{
    protected override string PlatformName => "android";

    protected override string AppVersion
    {
        get
        {
            var ctx = global::Android.App.Application.Context;
            return ctx.PackageManager!.GetPackageInfo(ctx.PackageName!, 0)?.VersionName ?? "0.0";
        }
    }
}
