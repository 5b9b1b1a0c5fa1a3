/*
 * Tests the licence page against the LicenseServer program, run as a separate process on a free
 * loopback port. One server instance is shared by the whole class through an xUnit class fixture.
 * Each test empties the server's package folder, may drop one package whose name gives platform
 * and version, points TDL_LICENSE_SERVER at a URL and starts a new app process. It then drives
 * activation, the update check and the install button directly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TelegramDownloader.Android;
using TelegramDownloader.Android.Pages;
using TelegramDownloader.Core;

namespace Tests;

/// <summary>The licence-server stand-in on a free port, serving the packages of its own folder.</summary>
public sealed class LicenseServer : IDisposable
{
    /// <summary>
    /// Each package file's content is its own name, so a staged copy shows which package was
    /// downloaded.
    /// </summary>
    public readonly string Packages = Device.Temp(), Url;
    readonly Process _server;

    public LicenseServer()
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        _server = Device.Run("LicenseServer", $"{port} {Packages}");
        using var http = new HttpClient();
        // Polls every 100 ms until the server answers. On the 101st failure the filter no longer
        // matches and the exception leaves the constructor, failing the fixture after about ten
        // seconds.
        for (var i = 0; ; i++)
            try { http.GetAsync(Url + "update?platform=android").Wait(); break; }
            catch when (i < 100) { Thread.Sleep(100); }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Kills the server process when the class's tests are done.
    /// </summary>
    public void Dispose() => _server.Kill();
}

public class LicenseTests(LicenseServer server) : IClassFixture<LicenseServer>
{
    static string Updates => Path.Combine(Device.Files, "updates");

    LicensePage Open(string? url = null, string? package = null)
    {
        foreach (var file in Directory.GetFiles(server.Packages)) File.Delete(file);
        if (package != null) File.WriteAllText(Path.Combine(server.Packages, package), package);
        Environment.SetEnvironmentVariable("TDL_LICENSE_SERVER", url ?? server.Url);
        return Device.Start().Page<LicensePage>();
    }

    static string Text(Page page, string label) => page.Find<Label>(label).Text;

    [Fact]
    public async Task Activation_is_refused_by_the_server_and_an_empty_key_is_not_sent()
    {
        var page = Open();
        // The fingerprint is shown as 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", Text(page, "FingerprintLabel"));
        // With the key entry still empty, the page reports a missing key rather than a server
        // answer.
        await page.ActivateAsync();
        Assert.Equal("Enter a licence key.", Text(page, "StatusLabel"));
        page.Find<Entry>("KeyEntry").Text = "ABCD-1234-EFGH";
        await page.ActivateAsync();
        // The text after "Activation refused:" is the server's 403 body.
        Assert.Equal("Activation refused: This licence key is not valid.", Text(page, "StatusLabel"));
        Assert.Equal("Not activated", Text(page, "StateLabel"));
    }

    [Fact]
    public async Task A_newer_package_is_staged_in_the_background_and_opened_by_the_install_button()
    {
        var page = Open(package: "TelegramDownloader-android-9.0.0.apk");
        MainActivity.AppVisible = false;
        var console = new StringWriter();
        Console.SetOut(console);
        await page.CheckForUpdateAsync();
        Assert.Equal("TelegramDownloader-android-9.0.0.apk", File.ReadAllText(Path.Combine(Updates, "app-update.apk")));
        Assert.True(File.Exists(Path.Combine(Updates, ".ready")));
        // The partial download file must be gone once the package is staged.
        Assert.False(File.Exists(Path.Combine(Device.Files, "update.download")));
        Assert.Empty(console.ToString());

        // Install hands the package out through a fileprovider URI, which the Android layer writes
        // to the console, and clears the ready flag.
        page.Find<Button>("InstallButton").SendClicked();
        Assert.Contains(".fileprovider/", console.ToString());
        Assert.False(File.Exists(Path.Combine(Updates, ".ready")));
    }

    [Fact]
    public async Task Update_check_reports_no_newer_version_and_an_unreachable_server()
    {
        // The test relies on 1.0.0 being no newer than the app's version.
        var page = Open(package: "TelegramDownloader-android-1.0.0.apk");
        await page.CheckForUpdateAsync();
        Assert.Equal("The app is up to date.", Text(page, "StatusLabel"));
        page = Open($"http://127.0.0.1:{LicenseServer.FreePort()}/");
        await page.CheckForUpdateAsync();
        Assert.Equal("The licence server cannot be reached.", Text(page, "StatusLabel"));
    }

    [Fact]
    public void A_licence_saved_for_another_device_is_not_valid_here()
    {
        Open();
        var state = Encoding.UTF8.GetBytes("""{"Key":"ABCD-1234-EFGH","Fingerprint":"another device"}""");
        // The licence is sealed with this device's Protect but names another fingerprint. A new
        // start must therefore reject it.
        File.WriteAllBytes(Path.Combine(Device.Files, "license.bin"), Device.Service<IPlatform>().Protect(state)!);
        Assert.Equal("Not activated", Text(Open(), "StateLabel"));
    }

    [Fact]
    public void Cleanup_keeps_a_complete_staged_update_and_removes_a_lone_ready_flag()
    {
        Open();
        // A complete staged update is the package plus .ready. Cleanup keeps that pair and deletes
        // .ready once the package is missing.
        string apk = Path.Combine(Directory.CreateDirectory(Updates).FullName, "app-update.apk"), ready = Path.Combine(Updates, ".ready");
        File.WriteAllText(apk, "package");
        File.WriteAllText(ready, "");
        PlatformService.CleanupStaleUpdate();
        Assert.True(File.Exists(apk) && File.Exists(ready));
        File.Delete(apk);
        PlatformService.CleanupStaleUpdate();
        Assert.False(File.Exists(ready));
    }
}
