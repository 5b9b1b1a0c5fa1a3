/*
 * Tests the settings page and the platform's Protect/Unprotect sealing. Values are typed into the
 * page's entries and saved to settings.bin. They are read back either by a new app start or by a
 * SettingsStore built over the platform service. Folder picks answer the page's prompt through
 * standard input, where a blank line cancels.
 */
using System.Text;
using TelegramDownloader.Android;
using TelegramDownloader.Android.Pages;
using TelegramDownloader.Core;
using TelegramDownloader.Core.Models;
using TelegramDownloader.Core.Storage;

namespace Tests;

public class SettingsTests
{
    static string SettingsFile => Path.Combine(Device.Files, "settings.bin");

    static SettingsPage Type(string apiId, string hash = "0123456789abcdef", string phone = "+15550100")
    {
        var page = Device.Start().Page<SettingsPage>();
        page.Find<Entry>("ApiIdEntry").Text = apiId;
        page.Find<Entry>("ApiHashEntry").Text = hash;
        page.Find<Entry>("PhoneEntry").Text = phone;
        return page;
    }

    [Fact]
    public async Task Saved_settings_are_protected_and_loaded_by_the_next_start()
    {
        var page = Type("4242", "secret-hash-value", "+15550199");
        Console.SetIn(new StringReader("Movies/Telegram\n"));
        await page.PickFolderAsync();
        page.Save();

        // The saved bytes are decoded as text to show that the hash and phone number are not
        // stored in plain form.
        var text = Encoding.UTF8.GetString(File.ReadAllBytes(SettingsFile));
        Assert.DoesNotContain("secret-hash-value", text);
        Assert.DoesNotContain("15550199", text);

        var next = Device.Start();
        Assert.EndsWith("Movies/Telegram", Device.Service<IPlatform>().DownloadFolderUri);
        var loaded = new SettingsStore(Device.Service<IPlatform>()).Load();
        Assert.Equal((4242, "secret-hash-value", "+15550199"), (loaded.ApiId, loaded.ApiHash, loaded.PhoneNumber));
        // The folder label shows only the last segment of the picked path.
        Assert.Equal("Telegram", next.Page<SettingsPage>().Find<Label>("FolderLabel").Text);
    }

    [Fact]
    public async Task An_api_id_that_is_no_number_and_a_cancelled_pick_change_nothing()
    {
        Type("1").Save();
        var saved = File.ReadAllBytes(SettingsFile);
        // The non-numeric id must leave settings.bin byte for byte as the previous save wrote it.
        var page = Type("12ab");
        page.Save();
        Assert.Equal("The API id must be a number.", page.Find<Label>("StatusLabel").Text);
        Assert.Equal(saved, File.ReadAllBytes(SettingsFile));
        var folder = Device.Service<AppSettings>().DownloadFolder;
        // An empty line gives a null answer, so the pick is cancelled and the folder is unchanged.
        Console.SetIn(new StringReader("\n"));
        await page.PickFolderAsync();
        Assert.Equal(folder, Device.Service<AppSettings>().DownloadFolder);
    }

    [Fact]
    public void A_settings_file_changed_by_hand_loads_as_defaults()
    {
        Type("77").Save();
        var data = File.ReadAllBytes(SettingsFile);
        // Flipping the lowest bit of the last byte is enough for loading to fall back to defaults,
        // where ApiId is 0.
        data[^1] ^= 1;
        File.WriteAllBytes(SettingsFile, data);
        Device.Start();
        Assert.Equal(0, Device.Service<AppSettings>().ApiId);
    }

    [Fact]
    public void Protect_round_trips_and_Unprotect_refuses_short_or_altered_data()
    {
        Device.Start();
        var platform = new PlatformService();
        var data = Encoding.UTF8.GetBytes("settings");
        var sealedData = platform.Protect(data)!;
        Assert.Equal(data, platform.Unprotect(sealedData));
        // Both a 28-byte prefix and a single flipped bit at byte 20 must make Unprotect return
        // null rather than throw.
        Assert.Null(platform.Unprotect(sealedData[..28]));
        sealedData[20] ^= 1;
        Assert.Null(platform.Unprotect(sealedData));
    }
}
