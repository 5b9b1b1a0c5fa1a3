/*
 * Holds one WTelegram client for the account in the settings. Sign-in happens lazily on the first
 * request, and the signed-in client is then reused for listing and downloading. The session is a
 * file in the data directory: BackupSession copies it to a .bak file, and sign-in restores it from
 * that copy when the main file is gone. Listing walks a channel's history page by page and keeps
 * document messages whose MIME type starts with video/. Each such message becomes a VideoItem that
 * carries the document DownloadAsync later needs.
 */
using TelegramDownloader.Core.Models;
using TL;
using WTelegram;

namespace TelegramDownloader.Core.Telegram;

/// <summary>The Telegram account of the settings: sign-in, a channel's videos and their download.</summary>
public class TelegramService(IPlatform platform, AppSettings settings)
{
    Client? _client;
    string SessionPath => Path.Combine(platform.DataDirectory, "telegram.session");

    /// <summary>Copies the session file beside itself; a missing session is restored from the copy.</summary>
    public void BackupSession()
    {
        if (File.Exists(SessionPath)) File.Copy(SessionPath, SessionPath + ".bak", true);
    }

    /// <summary>Signs in once, asking each code Telegram wants through the platform's prompt.</summary>
    async Task<Client> SignInAsync()
    {
        // A client that has a User has finished signing in, so later calls skip the login loop.
        if (_client?.User != null) return _client;
        if (settings.ApiId == 0 || settings.ApiHash == "" || settings.PhoneNumber == "")
            throw new InvalidOperationException("Enter the Telegram API id, API hash and phone number in Settings.");
        if (!File.Exists(SessionPath) && File.Exists(SessionPath + ".bak")) File.Copy(SessionPath + ".bak", SessionPath);
        _client = new Client(settings.ApiId, settings.ApiHash, SessionPath);
        try
        {
            // Login returns the name of the next item Telegram asks for, such as
            // verification_code, or null once signed in. Each answer the user gives is passed back
            // as the next info.
            for (var info = settings.PhoneNumber; _client.User == null;)
            {
                var needed = await _client.Login(info);
                if (needed == null) break;
                info = await platform.PromptAsync($"Enter your Telegram {needed.Replace('_', ' ')}")
                    ?? throw new InvalidOperationException("Sign-in cancelled.");
            }
            return _client;
        }
        catch (Exception e)
        {
            // A failed sign-in starts again from the phone number.
            _client.Dispose();
            _client = null;
            // Rejected codes arrive as RpcException messages starting with PHONE_CODE and become
            // one readable error. Every other exception is rethrown unchanged.
            if (e is RpcException r && r.Message.StartsWith("PHONE_CODE")) throw new InvalidOperationException("Telegram refused the code.");
            throw;
        }
    }

    /// <summary>The video messages of a channel, through all pages of its history.</summary>
    public async Task<List<VideoItem>> GetVideosAsync(string channel)
    {
        var client = await SignInAsync();
        Contacts_ResolvedPeer peer;
        try { peer = await client.Contacts_ResolveUsername(channel); }
        catch (RpcException e) when (e.Code == 400) { throw new InvalidOperationException($"There is no channel named {channel}."); }
        var videos = new List<VideoItem>();
        for (var offset = 0; ;)
        {
            var history = await client.Messages_GetHistory(peer, offset_id: offset, limit: 100);
            // An empty page ends the paging and returns everything collected so far.
            if (history.Messages.Length == 0) return videos;
            foreach (var message in history.Messages)
                if (message is Message { media: MessageMediaDocument { document: Document doc } } && doc.mime_type.StartsWith("video/"))
                    videos.Add(new VideoItem { FileName = doc.Filename ?? $"video_{doc.id}.mp4", Size = doc.size, Key = $"{channel}/{doc.id}", Document = doc });
            // The next request starts below the last message of this page. The first request uses
            // offset 0, which starts from the newest messages.
            offset = history.Messages[^1].ID;
        }
    }

    public async Task DownloadAsync(VideoItem video, string path, Action<long, long> progress)
    {
        var client = await SignInAsync();
        await using var file = File.Create(path);
        await client.DownloadFileAsync(video.Document!, file, progress: (transmitted, total) => progress(transmitted, total));
    }
}
