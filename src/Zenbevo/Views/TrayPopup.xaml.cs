/*
 * Shows the tray popup's summary from App.State: today's total tracked time, the current app, the
 * top five apps, incognito state, update status, the focus session and the playing media. A
 * five-second DispatcherTimer and the Loaded event both call Refresh, which redraws every section.
 * The focus and now-playing sections also redraw on their own PropertyChanged events, which are
 * queued onto the UI thread through DispatcherQueue. The buttons forward to App.State services,
 * and toggling incognito refreshes straight away.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Zenbevo.Helpers;
using Zenbevo.Services;

namespace Zenbevo.Views;

public sealed partial class TrayPopup : UserControl
{
    /// <summary>
    /// The timer starts in the constructor, so it can call Refresh before Loaded has run.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;

    public TrayPopup()
    {
        this.InitializeComponent();
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _refreshTimer.Tick += (_, _) => Refresh();
        _refreshTimer.Start();

        this.Loaded += (_, _) =>
        {
            VersionText.Text = "v" + App.Version;
            Refresh();
        };

        // These subscriptions are made once, and only if App.State exists when the control is
        // built; otherwise focus and now-playing change only on the five-second Refresh.
        if (App.State != null)
        {
            // The handlers queue the update on this control's dispatcher, so UI elements are
            // touched on the UI thread whichever thread raised the event.
            App.State.Pomodoro.PropertyChanged += (_, _) => DispatcherQueue.TryEnqueue(UpdateFocus);
            App.State.NowPlaying.PropertyChanged += (_, _) => DispatcherQueue.TryEnqueue(UpdateNowPlaying);
        }
    }

    private void Refresh()
    {
        // The guard returns before any section is touched, so the labels keep their XAML defaults
        // until state exists; the Update methods below have no null check of their own.
        if (App.State == null) return;

        var s = App.State;

        // Timer
        TotalTime.Text = DateHelpers.FormatDuration(s.TodayTrackedMs);

        // Incognito
        IncognitoBanner.Visibility = s.IsIncognito ? Visibility.Visible : Visibility.Collapsed;
        IncognitoText.Text = s.IsIncognito ? "resume tracking" : "go incognito";

        // Currently running
        var current = s.Tracker.CurrentApp;
        CurrentApp.Text = string.IsNullOrEmpty(current) ? "idle" : current;

        // Update button
        var um = s.UpdateManager;
        // Downloading is checked first, so the progress text wins while a download runs even if an
        // update is also flagged; both cases use the same brush.
        if (um.IsDownloading)
        {
            UpdateBtn.Content = $"downloading... {um.DownloadProgress}%";
            UpdateBtn.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 79, 0));
        }
        else if (um.UpdateAvailable)
        {
            UpdateBtn.Content = $"update to v{um.LatestVersion} →";
            UpdateBtn.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 79, 0));
        }
        else
        {
            UpdateBtn.Content = "check for updates...";
            UpdateBtn.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 102, 102, 102));
        }

        // Top apps
        UpdateAppsList();

        // Focus
        UpdateFocus();

        // Now Playing
        UpdateNowPlaying();
    }

    private void UpdateAppsList()
    {
        // Clear except the "no apps" text
        while (AppsList.Children.Count > 1)
            AppsList.Children.RemoveAt(AppsList.Children.Count - 1);

        var apps = App.State.TopApps;
        // With no apps, only the placeholder shows, and the brush lookups below are skipped.
        if (apps.Count == 0)
        {
            NoAppsText.Visibility = Visibility.Visible;
            return;
        }

        NoAppsText.Visibility = Visibility.Collapsed;

        var orangeColor = (SolidColorBrush)Application.Current.Resources["TeOrange"];
        var textColor = (SolidColorBrush)Application.Current.Resources["TeTextPrimary"];
        var textMuted = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 153, 153, 153));
        var fontFamily = (FontFamily)Application.Current.Resources["TeFont"];

        // At most five entries are shown, in list order; with 3 apps the loop stops after 3. The
        // "D2" format writes the first rank as "01".
        for (int i = 0; i < Math.Min(5, apps.Count); i++)
        {
            var (name, ms) = apps[i];

            // The grid has three columns: a fixed 28-unit rank, a star-sized name that takes the
            // remaining width and trims with an ellipsis, and an auto-sized duration sized to its
            // text.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var rankText = new TextBlock
            {
                Text = (i + 1).ToString("D2"),
                FontFamily = fontFamily,
                FontSize = 9,
                Foreground = orangeColor,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(rankText, 0);
            grid.Children.Add(rankText);

            var nameText = new TextBlock
            {
                Text = name,
                FontFamily = fontFamily,
                FontSize = 12,
                Foreground = textColor,
                VerticalAlignment = VerticalAlignment.Center,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(nameText, 1);
            grid.Children.Add(nameText);

            var timeText = new TextBlock
            {
                Text = DateHelpers.FormatDuration(ms),
                FontFamily = fontFamily,
                FontSize = 11,
                Foreground = textMuted,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(timeText, 2);
            grid.Children.Add(timeText);

            AppsList.Children.Add(grid);
        }
    }

    private void UpdateFocus()
    {
        var pomo = App.State.Pomodoro;

        if (pomo.IsActive)
        {
            FocusIdle.Visibility = Visibility.Collapsed;
            FocusActive.Visibility = Visibility.Visible;
            FocusLabel.Text = pomo.Label;
            FocusTimer.Text = pomo.FormattedRemaining;
        }
        else
        {
            FocusIdle.Visibility = Visibility.Visible;
            FocusActive.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateNowPlaying()
    {
        var np = App.State.NowPlaying;

        // The section shows only when something is playing and Current is set, so a playing flag
        // with a null Current hides it instead of dereferencing null.
        if (np.IsPlaying && np.Current != null)
        {
            NowPlayingSection.Visibility = Visibility.Visible;
            NpIcon.Text = np.Current.IsVideo ? "▶" : "♬";
            NpTitle.Text = np.Current.Title;
            NpPlatform.Text = np.Current.Platform.ToUpperInvariant();
            // An empty artist leaves the field blank rather than showing a lone separator.
            NpArtist.Text = string.IsNullOrEmpty(np.Current.Artist) ? "" : $"· {np.Current.Artist}";
        }
        else
        {
            NowPlayingSection.Visibility = Visibility.Collapsed;
        }
    }

    // MARK: - Event Handlers

    private void ToggleIncognito_Click(object sender, RoutedEventArgs e)
    {
        App.State.IsIncognito = !App.State.IsIncognito;
        // Refreshing at once updates the banner and label without waiting up to five seconds for
        // the timer.
        Refresh();
    }

    private void BlockedApps_Click(object sender, RoutedEventArgs e)
    {
        if (App.MainWindow != null)
        {
            App.MainWindow.Activate();
            App.MainWindow.BringToFront();
        }
    }

    private void OpenDashboard_Click(object sender, RoutedEventArgs e)
    {
        // The launch task is discarded, so its result is not awaited or checked.
        _ = Windows.System.Launcher.LaunchUriAsync(new Uri("https://app.example/dashboard"));
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        var um = App.State.UpdateManager;

        // If an update is already known and has a download URL, it installs directly. Otherwise it
        // checks first and installs only if the check finds one, so a single click can both check
        // and install.
        if (um.UpdateAvailable && !string.IsNullOrEmpty(um.DownloadUrl))
        {
            await um.DownloadAndInstallAsync();
        }
        else
        {
            await um.CheckForUpdatesAsync();
            if (um.UpdateAvailable)
            {
                await um.DownloadAndInstallAsync();
            }
        }
    }

    private void Quit_Click(object sender, RoutedEventArgs e)
    {
        // The ?. skips disposal when no tray icon exists, and disposal is done before Exit is
        // requested.
        App.TrayIcon?.Dispose();
        Application.Current.Exit();
    }

    private void StartPomodoro_Click(object sender, RoutedEventArgs e)
    {
        App.State.Pomodoro.StartPomodoro();
    }

    private void StartDeepWork_Click(object sender, RoutedEventArgs e)
    {
        App.State.Pomodoro.StartDeepWork(90);
    }

    private void StopFocus_Click(object sender, RoutedEventArgs e)
    {
        App.State.Pomodoro.Stop();
    }
}
