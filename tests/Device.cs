using System.Diagnostics;
using System.Runtime.CompilerServices;
using Android.Runtime;
using TelegramDownloader.Android;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>One device folder and one Telegram folder for the run; the app is started behind the
/// integrity gate by a test activity, which MAUI's layer gives the app's window.</summary>
static class Device
{
    public static readonly string Root = Temp(), Telegram = Temp();
    public static string Files => Path.Combine(Root, "files");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("ANDROID_DEVICE_DIR", Root);
        Environment.SetEnvironmentVariable("TELEGRAM_STUB_DIR", Telegram);
    }

    public static string Temp() => Directory.CreateTempSubdirectory("tdl").FullName;

    /// <summary>A new process of the app: the application is started, a test activity builds its window,
    /// then the app's own activity is created behind it (its gate dialog left open) and resumed.</summary>
    public static Shell Start()
    {
        new MainApplication(0, JniHandleOwnership.DoNotTransfer).OnCreate();
        new TestActivity().PerformCreate(null);
        Console.SetIn(TextReader.Null);
        var main = new MainActivity();
        main.PerformCreate(null);
        main.PerformResume();
        return (Shell)Application.Current!.Windows[0].Page!;
    }

    public static T Page<T>(this Shell shell) where T : Page
        => shell.Items[0].Items.Select(s => ((IShellContentController)s.Items[0]).GetOrCreateContent()).OfType<T>().Single();

    public static T Find<T>(this Page page, string name) => (T)page.FindByName(name);

    public static T Service<T>() where T : notnull => IPlatformApplication.Current!.Services.GetRequiredService<T>();

    /// <summary>Runs a program of the solution (its dll beside the tests) with this device folder.</summary>
    public static Process Run(string program, string arguments = "", string? root = null)
    {
        var info = new ProcessStartInfo("dotnet", $"{program}.dll {arguments}") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.Environment["ANDROID_DEVICE_DIR"] = root ?? Root;
        return Process.Start(info)!;
    }

    sealed class TestActivity : MauiAppCompatActivity { }
}
