/*
 * Shows a live dashboard of the shared App.State: the current foreground app, a ranked list of
 * today's top apps with durations, the focus timer, now-playing media, recording status and the
 * pending sync count. Page_Loaded attaches a handler to each of six change-notifying objects and
 * then draws every section once through UpdateAll, and Page_Unloaded detaches the same six
 * handlers. Each handler queues its work on the page's DispatcherQueue so controls are only
 * touched on the UI thread, and some handlers check the property name before redrawing a single
 * section. Button handlers forward start and stop commands to the recorder and the focus timer,
 * and the page redraws only when those objects raise change notifications.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Zenbevo.Helpers;

namespace Zenbevo.Views;

public sealed partial class OverviewPage : Page
{
    public OverviewPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Subscribing before the first UpdateAll means a change raised in between is not lost; it just
    /// queues one more redraw.
    /// </summary>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        App.State.PropertyChanged += OnStateChanged;
        App.State.Tracker.PropertyChanged += OnTrackerChanged;
        App.State.Pomodoro.PropertyChanged += OnPomodoroChanged;
        App.State.NowPlaying.PropertyChanged += OnNowPlayingChanged;
        App.State.SyncManager.PropertyChanged += OnSyncChanged;
        App.State.Recorder.PropertyChanged += OnRecorderChanged;
        UpdateAll();
    }

    /// <summary>
    /// Removes exactly the handlers added in Page_Loaded, so a page that has left the visual tree
    /// stops redrawing and App.State no longer holds references to it.
    /// </summary>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        App.State.PropertyChanged -= OnStateChanged;
        App.State.Tracker.PropertyChanged -= OnTrackerChanged;
        App.State.Pomodoro.PropertyChanged -= OnPomodoroChanged;
        App.State.NowPlaying.PropertyChanged -= OnNowPlayingChanged;
        App.State.SyncManager.PropertyChanged -= OnSyncChanged;
        App.State.Recorder.PropertyChanged -= OnRecorderChanged;
    }

    private void OnStateChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The event may be raised off the UI thread, so both the name check and the redraw are
        // queued. Only TopApps and TodayTrackedMs rebuild the list, and other state properties are
        // ignored.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (e.PropertyName is nameof(App.State.TopApps) or nameof(App.State.TodayTrackedMs))
                UpdateAppsList();
        });
    }

    private void OnTrackerChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (e.PropertyName == nameof(App.State.Tracker.CurrentApp))
                UpdateCurrentApp();
        });
    }

    private void OnPomodoroChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any property change on the focus timer redraws the whole focus section, without
        // filtering by name.
        DispatcherQueue.TryEnqueue(UpdateFocus);
    }

    private void OnNowPlayingChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(UpdateNowPlaying);
    }

    private void OnSyncChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Uses the same text as UpdateAll, so a PendingCount of 3 shows "3 pending".
            PendingText.Text = $"{App.State.SyncManager.State.PendingCount} pending";
        });
    }

    private void OnRecorderChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(UpdateRecording);
    }

    private void UpdateAll()
    {
        UpdateCurrentApp();
        UpdateAppsList();
        UpdateFocus();
        UpdateNowPlaying();
        UpdateRecording();
        PendingText.Text = $"{App.State.SyncManager.State.PendingCount} pending";
    }

    private void UpdateCurrentApp()
    {
        var app = App.State.Tracker.CurrentApp;
        // A null or empty app name is shown as "idle".
        CurrentAppText.Text = string.IsNullOrEmpty(app) ? "idle" : app;
    }

    private void UpdateAppsList()
    {
        // Removes children from the end until one is left, so the panel's first child survives
        // each rebuild while the rows from earlier calls are cleared. Without this loop, rows
        // would pile up on every change.
        while (AppsListPanel.Children.Count > 1)
            AppsListPanel.Children.RemoveAt(AppsListPanel.Children.Count - 1);

        var apps = App.State.TopApps;
        // With no apps, no rows are added and the no-activity text is shown instead.
        if (apps.Count == 0)
        {
            NoActivityText.Visibility = Visibility.Visible;
            return;
        }
        NoActivityText.Visibility = Visibility.Collapsed;

        // Each cast throws if its resource holds a different type. The muted brush is an opaque
        // grey built here rather than read from resources.
        var orange = (SolidColorBrush)Application.Current.Resources["TeOrange"];
        var textPrimary = (SolidColorBrush)Application.Current.Resources["TeTextPrimary"];
        var textMuted = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 153, 153, 153));
        var font = (FontFamily)Application.Current.Resources["TeFont"];

        // Each entry is a name and millisecond pair, drawn as a three-column row: a fixed 30-wide
        // rank, a star-sized name column that takes the remaining width, and an auto-sized
        // duration.
        for (var i = 0; i < apps.Count; i++)
        {
            var (name, ms) = apps[i];
            var row = new Grid { Padding = new Thickness(20, 5, 20, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The rank is 1-based and zero-padded to two digits, so index 0 shows "01" and index 9
            // shows "10". From the hundredth entry on it grows to three digits.
            var num = new TextBlock { Text = (i + 1).ToString("D2"), FontFamily = font, FontSize = 10, Foreground = orange, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(num, 0);
            row.Children.Add(num);

            var nameBlock = new TextBlock { Text = name, FontFamily = font, FontSize = 12, Foreground = textPrimary, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(nameBlock, 1);
            row.Children.Add(nameBlock);

            var time = new TextBlock { Text = DateHelpers.FormatDuration(ms), FontFamily = font, FontSize = 11, Foreground = textMuted, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(time, 2);
            row.Children.Add(time);

            AppsListPanel.Children.Add(row);
        }
    }

    private void UpdateFocus()
    {
        var pm = App.State.Pomodoro;
        // Exactly one of the idle and active panels is visible. The label and remaining time are
        // only written while the timer is active.
        if (pm.IsActive)
        {
            FocusIdlePanel.Visibility = Visibility.Collapsed;
            FocusActivePanel.Visibility = Visibility.Visible;
            FocusLabel.Text = pm.Label.ToUpperInvariant();
            FocusTimer.Text = pm.FormattedRemaining;
        }
        else
        {
            FocusIdlePanel.Visibility = Visibility.Visible;
            FocusActivePanel.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateNowPlaying()
    {
        var np = App.State.NowPlaying;
        // The card is shown only when media is playing and a current item exists; if either
        // condition fails, it collapses.
        if (np.IsPlaying && np.Current != null)
        {
            NowPlayingCard.Visibility = Visibility.Visible;
            // Video items get a play glyph, and all other items get a music note.
            NowPlayingIcon.Text = np.Current.IsVideo ? "▶" : "♬";
            NowPlayingTitle.Text = np.Current.Title;
            NowPlayingPlatform.Text = np.Current.Platform.ToUpperInvariant();
            NowPlayingArtist.Text = string.IsNullOrEmpty(np.Current.Artist) ? "" : np.Current.Artist;
        }
        else
        {
            NowPlayingCard.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateRecording()
    {
        var rec = App.State.Recorder;
        // The checks run in priority order: an active recording wins over a processing status,
        // which wins over a completed title, and idle is the fallback. Each branch makes exactly
        // one of the four panels visible.
        if (rec.IsRecording)
        {
            RecordIdlePanel.Visibility = Visibility.Collapsed;
            RecordingActivePanel.Visibility = Visibility.Visible;
            RecordingProcessingPanel.Visibility = Visibility.Collapsed;
            RecordingCompletedPanel.Visibility = Visibility.Collapsed;
            RecordingTimer.Text = rec.FormattedDuration;
        }
        else if (rec.ProcessingStatus != null)
        {
            RecordIdlePanel.Visibility = Visibility.Collapsed;
            RecordingActivePanel.Visibility = Visibility.Collapsed;
            RecordingProcessingPanel.Visibility = Visibility.Visible;
            RecordingCompletedPanel.Visibility = Visibility.Collapsed;
            RecordingStatusText.Text = rec.ProcessingStatus.ToLowerInvariant();
        }
        else if (rec.LastCompletedTitle != null)
        {
            RecordIdlePanel.Visibility = Visibility.Collapsed;
            RecordingActivePanel.Visibility = Visibility.Collapsed;
            RecordingProcessingPanel.Visibility = Visibility.Collapsed;
            RecordingCompletedPanel.Visibility = Visibility.Visible;
            RecordingCompletedTitle.Text = rec.LastCompletedTitle;
        }
        else
        {
            RecordIdlePanel.Visibility = Visibility.Visible;
            RecordingActivePanel.Visibility = Visibility.Collapsed;
            RecordingProcessingPanel.Visibility = Visibility.Collapsed;
            RecordingCompletedPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void StartRecording_Click(object sender, RoutedEventArgs e)
    {
        // Passes the tracker's current app name unchanged, which may be null or empty when no app
        // is reported.
        await App.State.Recorder.StartRecordingAsync(App.State.Tracker.CurrentApp);
    }

    private async void StopRecording_Click(object sender, RoutedEventArgs e)
    {
        await App.State.Recorder.StopRecordingAsync();
    }

    private void StartPomodoro_Click(object sender, RoutedEventArgs e)
    {
        App.State.Pomodoro.StartPomodoro();
    }

    private void StartDeepWork_Click(object sender, RoutedEventArgs e)
    {
        // Passes a fixed 90 to StartDeepWork, while StartPomodoro takes no argument.
        App.State.Pomodoro.StartDeepWork(90);
    }

    private void StopFocus_Click(object sender, RoutedEventArgs e)
    {
        App.State.Pomodoro.Stop();
    }
}
