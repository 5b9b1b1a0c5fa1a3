// Stand-in for the WTelegramClient package and Telegram's servers: only the members the app calls, in the
// package's public API. Telegram here is a folder (TELEGRAM_STUB_DIR, default <temp>/telegram-stub): one
// sub-folder a public channel named as the folder, one file a message carrying the file as a document.
// The login code is made at random and sent to login_code.txt in that folder.
using System.Security.Cryptography;
using System.Text;
using TL;

namespace WTelegram
{
    public class Client : IDisposable
    {
        public delegate void ProgressCallback(long transmitted, long totalSize);
        static readonly Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider MimeTypes = new();
        static string Server => Directory.CreateDirectory(Environment.GetEnvironmentVariable("TELEGRAM_STUB_DIR")
            ?? Path.Combine(Path.GetTempPath(), "telegram-stub")).FullName;

        readonly string _session;
        readonly Dictionary<long, string> _channels = [];
        string? _phone, _code;

        public Client(int apiID, string apiHash, string sessionPathname) => _session = sessionPathname;

        public User? User { get; private set; }
        public void Dispose() { }

        /// <summary>One step of the sign-in: returns what Telegram needs next, or null once signed in.
        /// The session file keeps the signed-in phone, so a later start needs no code.</summary>
        public Task<string?> Login(string loginInfo)
        {
            if (User == null && File.Exists(_session)) User = new() { phone = File.ReadAllText(_session) };
            if (User != null) return Task.FromResult<string?>(null);
            if (_code == null)
            {
                _phone = loginInfo;
                _code = RandomNumberGenerator.GetInt32(10000, 100000).ToString();
                File.WriteAllText(Path.Combine(Server, "login_code.txt"), _code);
                return Task.FromResult<string?>("verification_code");
            }
            var right = loginInfo == _code;
            _code = null;
            if (!right) throw new RpcException(400, "PHONE_CODE_INVALID");
            File.WriteAllText(_session, _phone);
            User = new() { phone = _phone };
            return Task.FromResult<string?>(null);
        }

        public Task<Contacts_ResolvedPeer> Contacts_ResolveUsername(string username)
        {
            if (User == null) throw new RpcException(401, "AUTH_KEY_UNREGISTERED");
            var folder = Directory.GetDirectories(Server).FirstOrDefault(d => Path.GetFileName(d).Equals(username, StringComparison.OrdinalIgnoreCase))
                ?? throw new RpcException(400, "USERNAME_NOT_OCCUPIED");
            var id = _channels.Count + 1L;
            _channels[id] = folder;
            return Task.FromResult(new Contacts_ResolvedPeer { Channel = new() { channel_id = id } });
        }

        /// <summary>A channel's messages, newest first, older than offset_id when one is given, at most
        /// 100 a call as Telegram serves them.</summary>
        public Task<Messages_MessagesBase> Messages_GetHistory(InputPeer peer, int offset_id = default, int limit = default)
        {
            var folder = _channels[((InputPeerChannel)peer).channel_id];
            var files = Directory.GetFiles(folder).Order(StringComparer.Ordinal).ToArray();
            var ids = Enumerable.Range(1, files.Length).Where(id => offset_id == 0 || id < offset_id).Reverse().Take(Math.Clamp(limit, 1, 100));
            return Task.FromResult(new Messages_MessagesBase(ids.Select(id => new Message
            {
                id = id,
                media = new MessageMediaDocument { document = new Document
                {
                    id = BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetRelativePath(Server, files[id - 1])))),
                    size = new FileInfo(files[id - 1]).Length,
                    mime_type = MimeTypes.TryGetContentType(files[id - 1], out var type) ? type : "application/octet-stream",
                    Path = files[id - 1],
                } },
            }).ToArray<MessageBase>()));
        }

        public async Task<string> DownloadFileAsync(Document document, Stream outputStream, object? thumbSize = null, ProgressCallback? progress = null)
        {
            await using var source = File.OpenRead(document.Path);
            var part = new byte[128 * 1024];
            long transmitted = 0;
            for (int n; (n = await source.ReadAsync(part)) > 0;)
            {
                await outputStream.WriteAsync(part.AsMemory(0, n));
                progress?.Invoke(transmitted += n, document.size);
            }
            return document.mime_type;
        }
    }
}

namespace TL
{
    public class RpcException(int code, string message) : Exception(message)
    {
        public readonly int Code = code;
    }

    public class User { public string? phone; }
    public abstract class InputPeer { }
    public class InputPeerChannel : InputPeer { public long channel_id; }

    public class Contacts_ResolvedPeer
    {
        internal InputPeerChannel Channel = null!;
        public static implicit operator InputPeer(Contacts_ResolvedPeer resolved) => resolved.Channel;
    }

    public class Messages_MessagesBase(MessageBase[] messages) { public MessageBase[] Messages => messages; }
    public abstract class MessageBase { public abstract int ID { get; } }
    public class Message : MessageBase
    {
        public int id;
        public MessageMedia? media;
        public override int ID => id;
    }
    public abstract class MessageMedia { }
    public class MessageMediaDocument : MessageMedia { public Document? document; }

    public class Document
    {
        public long id, size;
        public string mime_type = "";
        internal string Path = "";
        public string? Filename => System.IO.Path.GetFileName(Path);
    }
}
