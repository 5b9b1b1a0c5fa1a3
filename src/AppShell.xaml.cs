/*
 * Builds the app's Shell from its XAML markup when constructed.
 */
using Microsoft.Maui.Controls;

namespace TelegramDownloader.Android;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
