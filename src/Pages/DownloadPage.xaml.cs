/*
 * A page that lists a channel's videos and downloads the chosen ones. LoadAsync fills the
 * observable list and remembers the channel. DownloadAsync then handles the selected rows one at a
 * time: it skips any that are recorded in the DownloadStore or already at the destination,
 * downloads each of the others into a temporary file, publishes it into the channel's subfolder
 * and only then records its key. The download service is started first, receives progress for each
 * file and gets the totals at the end.
 */
using System.Collections.ObjectModel;
using Android.Content;
using Android.OS;
using TelegramDownloader.Core;
using TelegramDownloader.Core.Models;
using TelegramDownloader.Core.Storage;
using TelegramDownloader.Core.Telegram;

namespace TelegramDownloader.Android.Pages;

public partial class DownloadPage : ContentPage
{
    readonly IPlatform _platform;
    readonly TelegramService _telegram;
    readonly DownloadStore _store;
    readonly ObservableCollection<VideoItem> _videos = [];
    string _channel = "";

    public DownloadPage(IPlatform platform, TelegramService telegram, DownloadStore store)
    {
        InitializeComponent();
        _platform = platform;
        _telegram = telegram;
        _store = store;
        VideoList.ItemsSource = _videos;
    }

    async void OnLoadClicked(object? sender, EventArgs e) => await LoadAsync();
    async void OnDownloadClicked(object? sender, EventArgs e) => await DownloadAsync();

    /// <summary>Lists the channel's videos; those already downloaded are shown so and left unselected.</summary>
    public async Task LoadAsync()
    {
        // A leading @ is dropped, so "@news" and "news" name the same channel.
        var channel = ChannelEntry.Text?.Trim().TrimStart('@') ?? "";
        if (channel == "") { StatusLabel.Text = "Enter a channel name."; return; }
        StatusLabel.Text = "Loading…";
        try
        {
            var videos = await _telegram.GetVideosAsync(channel);
            // _channel and the list change only after a successful load, so a failed load keeps
            // the previous list and its folder.
            _channel = channel;
            _videos.Clear();
            foreach (var video in videos)
            {
                var done = _store.Contains(video.Key);
                video.Status = done ? "Downloaded" : "";
                // Videos already recorded start unselected, so a plain download fetches only new
                // ones.
                video.IsSelected = !done;
                _videos.Add(video);
            }
            StatusLabel.Text = $"{videos.Count} video(s) in {channel}.";
        }
        catch (Exception ex) { StatusLabel.Text = ex.Message; }
    }

    /// <summary>Downloads each selected video that is neither recorded nor already at the destination,
    /// under the foreground download service, publishes it into the channel's folder and records it.</summary>
    public async Task DownloadAsync()
    {
        // The selection is copied first because the loop clears IsSelected on each item.
        var selected = _videos.Where(v => v.IsSelected).ToList();
        if (selected.Count == 0) { StatusLabel.Text = "Select the videos to download."; return; }
        var context = global::Android.App.Application.Context;
        var intent = new Intent(context, typeof(DownloadService));
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O) context.StartForegroundService(intent);
        else context.StartService(intent);
        int ok = 0, fail = 0;
        foreach (var video in selected)
        {
            video.IsSelected = false;
            // Two checks: the local record, and the file in the channel folder. A file saved
            // earlier whose record was lost is therefore not fetched again.
            if (_store.Contains(video.Key) || await _platform.DownloadExistsAsync(video.FileName, _channel))
            {
                video.Status = "Already downloaded";
                continue;
            }
            // GetTempFileName creates an empty file. The finally block deletes it whether the
            // download, the publish or the record succeeds or fails.
            var temp = Path.GetTempFileName();
            try
            {
                video.Status = "Downloading…";
                await _telegram.DownloadAsync(video, temp, (received, total) =>
                {
                    // Progress is a fraction from 0 to 1, so 5 MB of 20 MB gives 0.25. An unknown
                    // total shows 0.
                    video.Progress = total > 0 ? (double)received / total : 0;
                    DownloadService.Instance?.UpdateProgress(video.FileName, received, total);
                });
                var saved = await _platform.PublishToDownloadsAsync(video.FileName, temp, _channel)
                    ?? throw new IOException("The file could not be saved.");
                // The key is recorded only after a successful publish, so a failed save is tried
                // again on the next run.
                _store.Add(video.Key);
                video.Status = "Saved to " + saved;
                ok++;
            }
            catch (Exception ex) { video.Status = "Failed: " + ex.Message; fail++; }
            finally { File.Delete(temp); }
        }
        DownloadService.Instance?.Complete(ok, fail);
        // For example, 3 saved and 1 failed shows "3 downloaded, 1 failed.". Skipped videos count
        // as neither.
        StatusLabel.Text = fail > 0 ? $"{ok} downloaded, {fail} failed." : $"{ok} file(s) downloaded.";
    }
}
