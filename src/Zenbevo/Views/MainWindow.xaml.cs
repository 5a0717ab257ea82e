/*
 * Hosts the app shell. A frame shows the sign-in page until the user is authenticated, then the
 * selected tab's page. Around it are today's tracked time, an incognito banner, the version text
 * and an update button. Change notifications from the app state and the update manager are queued
 * onto the UI dispatcher. State changes are handled by property name, and update changes refresh
 * the button. Closing the window hides it instead of destroying it, and BringToFront shows it
 * again.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;
using Zenbevo.ViewModels;
using Zenbevo.Services;

namespace Zenbevo.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// 0 is the overview tab and 1 is blocked apps. The field is kept across sign-in changes, so
    /// UpdateContent returns to the last tab.
    /// </summary>
    private int _selectedTab;
    private AppWindow? _appWindow;

    public MainWindow()
    {
        this.InitializeComponent();

        // The AppWindow is reached through the native window handle to get access to size, title
        // and the Closing event.
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        _appWindow.Resize(new Windows.Graphics.SizeInt32(500, 600));
        _appWindow.Title = "zenbevo";
        _appWindow.Closing += (_, args) =>
        {
            // Cancelling the close and hiding keeps this window alive, so BringToFront can show it
            // again later.
            args.Cancel = true;
            _appWindow.Hide();
        };

        App.State.PropertyChanged += OnStateChanged;
        App.State.UpdateManager.PropertyChanged += OnUpdateChanged;
        VersionText.Text = "v" + App.Version;
        // These calls fill the content, stats and update button before any change notification
        // arrives.
        UpdateContent();
        UpdateStats();
        UpdateUpdateButton();
    }

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Only these three property names are handled, and any other name is ignored.
            switch (e.PropertyName)
            {
                case nameof(AppState.IsAuthenticated):
                    UpdateContent();
                    break;
                case nameof(AppState.TodayTrackedMs):
                    UpdateStats();
                    break;
                case nameof(AppState.IsIncognito):
                    IncognitoBanner.Visibility = App.State.IsIncognito
                        ? Visibility.Visible : Visibility.Collapsed;
                    break;
            }
        });
    }

    private void UpdateContent()
    {
        if (!App.State.IsAuthenticated)
        {
            ContentFrame.Navigate(typeof(SignInPage));
        }
        else
        {
            NavigateToTab(_selectedTab);
        }
    }

    private void UpdateStats()
    {
        TotalTimeText.Text = Helpers.DateHelpers.FormatDuration(App.State.TodayTrackedMs);
    }

    private void NavigateToTab(int tab)
    {
        _selectedTab = tab;
        // Any tab other than 0 gets the blocked-apps label and page. For example, with tab 0 the
        // overview tab is orange and the blocked tab is grey. With tab 1 it is the reverse.
        SubLabel.Text = tab == 0 ? "OVERVIEW" : "BLOCKED APPS";
        OverviewTab.Foreground = tab == 0
            ? (Brush)Application.Current.Resources["TeOrange"]
            : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 153, 153, 153));
        BlockedTab.Foreground = tab == 1
            ? (Brush)Application.Current.Resources["TeOrange"]
            : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 153, 153, 153));

        ContentFrame.Navigate(tab == 0 ? typeof(OverviewPage) : typeof(BlockedAppsPage));
    }

    // ── Events ──

    private void OverviewTab_Click(object sender, RoutedEventArgs e) => NavigateToTab(0);
    private void BlockedTab_Click(object sender, RoutedEventArgs e) => NavigateToTab(1);
    private void OpenDashboard_Click(object sender, RoutedEventArgs e) => Launcher.LaunchUriAsync(new Uri("https://app.example/dashboard"));

    private void OnUpdateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        DispatcherQueue.TryEnqueue(UpdateUpdateButton);

    private void UpdateUpdateButton()
    {
        var updater = App.State.UpdateManager;
        if (updater.UpdateAvailable)
        {
            UpdateButton.Visibility = Visibility.Visible;
            // While a download runs, the label shows progress, for example "UPDATING 40%".
            // Otherwise it shows the available version.
            UpdateLabel.Text = updater.IsDownloading ? $"UPDATING {updater.DownloadProgress}%" : $"UPDATE v{updater.LatestVersion}";
        }
        else
        {
            UpdateButton.Visibility = Visibility.Collapsed;
        }
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        await App.State.UpdateManager.CheckForUpdatesAsync();
        // The "(latest)" suffix is added only when the check finds no update. If an update is
        // found, the update button appears through OnUpdateChanged instead.
        if (!App.State.UpdateManager.UpdateAvailable)
            VersionText.Text = "v" + App.Version + " (latest)";
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        await App.State.UpdateManager.DownloadAndInstallAsync();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await App.State.SignOutAsync();
    }

    public void BringToFront()
    {
        _appWindow?.Show();
        // Restore un-minimizes the window only when its presenter is an OverlappedPresenter.
        // Activate then brings it to the foreground.
        if (_appWindow?.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            presenter.Restore();
        this.Activate();
    }
}
