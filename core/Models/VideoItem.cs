using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelegramDownloader.Core.Models;

/// <summary>One video of a channel, a row of the download list.</summary>
public class VideoItem : INotifyPropertyChanged
{
    /// <summary>Runs property-change notifications on the UI thread.</summary>
    public static Action<Action> MarshalToUi { get; set; } = action => action();

    public event PropertyChangedEventHandler? PropertyChanged;
    public required string FileName { get; init; }
    public long Size { get; init; }
    /// <summary>Names the video in the record of finished downloads.</summary>
    public required string Key { get; init; }
    internal TL.Document? Document { get; init; }
    public bool IsSelected { get; set => Set(ref field, value); }
    public double Progress { get; set => Set(ref field, value); }
    public string Status { get; set => Set(ref field, value); } = "";

    void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        field = value;
        MarshalToUi(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
    }
}
