using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Zenbevo.Views;

public sealed partial class BlockedAppsPage : Page
{
    public BlockedAppsPage()
    {
        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        App.State.PropertyChanged += OnStateChanged;
        UpdateList();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        App.State.PropertyChanged -= OnStateChanged;
    }

    private void OnStateChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (e.PropertyName == nameof(App.State.BlockedApps))
                UpdateList();
        });
    }

    private void UpdateList()
    {
        // The first child is NoBlockedText; only the rows after it are rebuilt.
        while (BlockedListPanel.Children.Count > 1)
            BlockedListPanel.Children.RemoveAt(BlockedListPanel.Children.Count - 1);

        var apps = App.State.BlockedApps;
        NoBlockedText.Visibility = apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var font = (FontFamily)Application.Current.Resources["TeFont"];
        var textPrimary = (SolidColorBrush)Application.Current.Resources["TeTextPrimary"];
        foreach (var name in apps)
        {
            BlockedListPanel.Children.Add(new TextBlock
            {
                Text = name,
                Padding = new Thickness(20, 5, 20, 5),
                FontFamily = font,
                FontSize = 12,
                Foreground = textPrimary,
            });
        }
    }
}
