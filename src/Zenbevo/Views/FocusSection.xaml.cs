/*
 * Shows one of two panels from the shared pomodoro state: an idle panel with start buttons, or an
 * active panel with the session label and remaining time. The control listens to the pomodoro's
 * change notifications only while it is loaded, and each refresh is queued onto its UI dispatcher.
 * The buttons only tell the pomodoro to start or stop, and the visible panel follows through those
 * change notifications.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Zenbevo.Helpers;

namespace Zenbevo.Views;

public sealed partial class FocusSection : UserControl
{
    public FocusSection()
    {
        this.InitializeComponent();
        // The handler is attached on Loaded and detached on Unloaded, so it runs only while the
        // control is in the tree. UpdateState runs at once so the view matches the current state.
        Loaded += (_, _) =>
        {
            App.State.Pomodoro.PropertyChanged += OnPomodoroChanged;
            UpdateState();
        };
        Unloaded += (_, _) =>
        {
            App.State.Pomodoro.PropertyChanged -= OnPomodoroChanged;
        };
    }

    private void OnPomodoroChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The refresh is queued on this control's dispatcher because it touches UI elements. Any
        // property name triggers a full refresh.
        DispatcherQueue.TryEnqueue(UpdateState);
    }

    private void UpdateState()
    {
        var pomodoro = App.State.Pomodoro;
        if (pomodoro.IsActive)
        {
            IdlePanel.Visibility = Visibility.Collapsed;
            ActivePanel.Visibility = Visibility.Visible;
            LabelText.Text = pomodoro.Label;
            TimerText.Text = pomodoro.FormattedRemaining;
        }
        else
        {
            IdlePanel.Visibility = Visibility.Visible;
            ActivePanel.Visibility = Visibility.Collapsed;
        }
    }

    private void StartPomodoro_Click(object sender, RoutedEventArgs e)
    {
        App.State.Pomodoro.StartPomodoro();
    }

    private void StartDeepWork_Click(object sender, RoutedEventArgs e)
    {
        App.State.Pomodoro.StartDeepWork(minutes: 90);
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        App.State.Pomodoro.Stop();
    }
}
