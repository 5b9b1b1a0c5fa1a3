namespace TelegramDownloader.Android;

/// <summary>Simple cross-page event so any page can ask the app to save.</summary>
public static class AppState
{
    /// <summary>
    /// Handlers are held by this static event for the app's lifetime; with no subscribers
    /// RequestSave does nothing.
    /// </summary>
    public static event Action? SaveNow;
    public static void RequestSave() => SaveNow?.Invoke();
}
