using CommunityToolkit.Mvvm.ComponentModel;
using Zenbevo.Helpers;

namespace Zenbevo.Services;

/// <summary>Pomodoro and deep-work countdowns; one runs at a time and ends by itself at zero.</summary>
public sealed class PomodoroTimer : ObservableObject
{
    private readonly TimeProvider _time;
    private ITimer? _timer;
    private DateTimeOffset _endsAt;

    public PomodoroTimer(TimeProvider time) => _time = time;

    public bool IsActive => _timer != null;

    public string Label { get; private set; } = "";

    /// <summary>Time left as "mm:ss"; the minutes may pass 59.</summary>
    public string FormattedRemaining => DateHelpers.FormatClock(IsActive ? _endsAt - _time.GetUtcNow() : TimeSpan.Zero);

    public void StartPomodoro() => Start(25, "pomodoro");

    public void StartDeepWork(int minutes) => Start(minutes, "deep work");

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        OnPropertyChanged(nameof(IsActive));
    }

    private void Start(int minutes, string label)
    {
        _timer?.Dispose();
        Label = label;
        _endsAt = _time.GetUtcNow().AddMinutes(minutes);
        _timer = _time.CreateTimer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        OnPropertyChanged(nameof(IsActive));
    }

    private void Tick()
    {
        if (_time.GetUtcNow() >= _endsAt)
            Stop();
        else
            OnPropertyChanged(nameof(FormattedRemaining));
    }
}
