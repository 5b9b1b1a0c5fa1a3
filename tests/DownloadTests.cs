using TelegramDownloader.Android;
using TelegramDownloader.Android.Pages;
using TelegramDownloader.Core;
using TelegramDownloader.Core.Models;
using TelegramDownloader.Core.Storage;

namespace Tests;

public class DownloadTests
{
    static readonly byte[] Small = [1, 2, 3], Large = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
    static string Session => Path.Combine(Device.Files, "telegram.session");

    /// <summary>Reads the login code that the Telegram stand-in sent, when the app asks for it.</summary>
    sealed class CodeReader : TextReader
    {
        /// <summary>
        /// Reads the file at call time, so it returns the code that the latest Login step wrote.
        /// </summary>
        public override string ReadLine() => File.ReadAllText(Path.Combine(Device.Telegram, "login_code.txt"));
    }

    static string Channel(params (string Name, byte[] Data)[] messages)
    {
        // The random suffix keeps this test's channel apart from those that earlier tests left in
        // the shared Telegram folder.
        var name = "chan" + Random.Shared.Next(1_000_000);
        var folder = Directory.CreateDirectory(Path.Combine(Device.Telegram, name)).FullName;
        foreach (var (file, data) in messages) File.WriteAllBytes(Path.Combine(folder, file), data);
        return name;
    }

    static DownloadPage Open(string channel, bool signedOut = false)
    {
        var page = Device.Start().Page<DownloadPage>();
        // Runs after Start and removes the .bak copy too, so the next LoadAsync has to ask for a
        // code.
        if (signedOut) { File.Delete(Session); File.Delete(Session + ".bak"); }
        var settings = Device.Service<AppSettings>();
        (settings.ApiId, settings.ApiHash, settings.PhoneNumber) = (1234, "0123456789abcdef", "+15550100");
        page.Find<Entry>("ChannelEntry").Text = channel;
        // With no folder URI, the asserts below expect downloads under Download/<channel> in the
        // device root.
        Device.Service<IPlatform>().DownloadFolderUri = null;
        return page;
    }

    /// <summary>
    /// Copies the list but not the items, so statuses set later still show through the copy.
    /// </summary>
    static List<VideoItem> Videos(DownloadPage page) => [.. (IEnumerable<VideoItem>)page.Find<CollectionView>("VideoList").ItemsSource];
    static string Status(DownloadPage page) => page.Find<Label>("StatusLabel").Text;

    [Fact]
    public async Task Download_saves_the_channels_videos_once_and_the_session_outlives_its_file()
    {
        // notes.txt is not a video, so only the two mp4 files are listed.
        var channel = Channel(("a.mp4", Small), ("b.mp4", Large), ("notes.txt", Small));
        var page = Open(channel, signedOut: true);
        Console.SetIn(new CodeReader());
        await page.LoadAsync();
        Assert.Equal(["a.mp4", "b.mp4"], Videos(page).Select(v => v.FileName).Order());

        var console = new StringWriter();
        Console.SetOut(console);
        await page.DownloadAsync();
        Assert.Equal(Small, File.ReadAllBytes(Path.Combine(Device.Root, "Download", channel, "a.mp4")));
        Assert.Equal(Large, File.ReadAllBytes(Path.Combine(Device.Root, "Download", channel, "b.mp4")));
        Assert.EndsWith("Done: 2 file(s) downloaded", console.ToString().Trim());

        // Device.Start resets standard input to empty. The next LoadAsync can therefore only list
        // the channel if the session is recovered after its file is deleted.
        AppState.RequestSave();
        File.Delete(Session);
        var next = Open(channel);
        await next.LoadAsync();
        Assert.Equal(["Downloaded", "Downloaded"], Videos(next).Select(v => v.Status));
    }

    [Fact]
    public async Task Download_skips_recorded_videos_and_files_already_at_the_destination()
    {
        var channel = Channel(("a.mp4", Small), ("b.mp4", Small));
        var page = Open(channel, signedOut: true);
        Console.SetIn(new CodeReader());
        await page.LoadAsync();
        var videos = Videos(page);
        Device.Service<DownloadStore>().Add(videos[0].Key);
        var existing = Path.Combine(Directory.CreateDirectory(Path.Combine(Device.Root, "Download", channel)).FullName, videos[1].FileName);
        File.WriteAllBytes(existing, [7]);

        await page.DownloadAsync();
        Assert.All(videos, v => Assert.Equal("Already downloaded", v.Status));
        Assert.Equal([7], File.ReadAllBytes(existing));
        // An empty folder name checks the Download root itself.
        File.WriteAllBytes(Path.Combine(Device.Root, "Download", "top.mp4"), [7]);
        Assert.True(await Device.Service<IPlatform>().DownloadExistsAsync("top.mp4", ""));
    }

    [Fact]
    public async Task Load_reports_missing_input_refused_or_cancelled_codes_and_unknown_channels()
    {
        // A blank channel is reported before the credentials are checked.
        var page = Open("", signedOut: true);
        await page.LoadAsync();
        Assert.Equal("Enter a channel name.", Status(page));
        page.Find<Entry>("ChannelEntry").Text = "nosuchchannel";
        Device.Service<AppSettings>().ApiHash = "";
        await page.LoadAsync();
        Assert.Equal("Enter the Telegram API id, API hash and phone number in Settings.", Status(page));
        Device.Service<AppSettings>().ApiHash = "0123456789abcdef";
        Console.SetIn(new StringReader("1\n"));
        await page.LoadAsync();
        Assert.Equal("Telegram refused the code.", Status(page));
        // TextReader.Null yields null from ReadLine, which counts as a cancelled sign-in.
        Console.SetIn(TextReader.Null);
        await page.LoadAsync();
        Assert.Equal("Sign-in cancelled.", Status(page));
        // The right code signs in, and the channel lookup then fails with USERNAME_NOT_OCCUPIED.
        Console.SetIn(new CodeReader());
        await page.LoadAsync();
        Assert.Equal("There is no channel named nosuchchannel.", Status(page));
    }

    [Fact]
    public async Task Load_lists_videos_past_the_first_page_of_history()
    {
        var page = Open(Channel([.. Enumerable.Range(0, 150).Select(i => ($"v{i:D3}.mp4", Small))]), signedOut: true);
        Console.SetIn(new CodeReader());
        await page.LoadAsync();
        Assert.Equal(150, Videos(page).Count);
    }
}
