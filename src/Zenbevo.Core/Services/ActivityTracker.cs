using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenbevo.Services;

/// <summary>
/// Asks for the app in front each second and counts today's time per app. Each stretch in one app
/// is queued in SyncManager as an event when it ends. While incognito nothing is counted or queued.
/// </summary>
public sealed class ActivityTracker : ObservableObject
{
    private readonly Func<string?> _foregroundApp;
    private readonly SyncManager _sync;
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private ITimer? _timer;
    private string? _currentApp;
    private DateTimeOffset _stretchStart;
    private DateTimeOffset _lastPoll;
    private bool _isIncognito;

    public ActivityTracker(Func<string?> foregroundApp, SyncManager sync, TimeProvider time)
    {
        _foregroundApp = foregroundApp;
        _sync = sync;
        _time = time;
    }

    /// <summary>The app in front, or null when idle or incognito.</summary>
    public string? CurrentApp
    {
        get => _currentApp;
        private set => SetProperty(ref _currentApp, value);
    }

    /// <summary>Milliseconds per app today; a new dictionary after each change.</summary>
    public IReadOnlyDictionary<string, long> TodayMs { get; private set; } = new Dictionary<string, long>();

    public bool IsIncognito
    {
        get => _isIncognito;
        set
        {
            lock (_lock) _isIncognito = value;
            // Ends or starts the stretch now rather than at the next second.
            Poll();
        }
    }

    public void Start() => _timer ??= _time.CreateTimer(_ => Poll(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

    private void Poll()
    {
        var counted = false;
        lock (_lock)
        {
            var now = _time.GetLocalNow();
            if (now.Date != _lastPoll.Date)
                TodayMs = new Dictionary<string, long>();
            if (_currentApp != null)
            {
                TodayMs = new Dictionary<string, long>(TodayMs)
                {
                    [_currentApp] = TodayMs.GetValueOrDefault(_currentApp) + (long)(now - _lastPoll).TotalMilliseconds,
                };
                counted = true;
            }
            var app = _isIncognito ? null : _foregroundApp();
            if (app != _currentApp)
            {
                if (_currentApp != null)
                    _sync.Enqueue(new ActivityEvent(_currentApp, _stretchStart, now));
                _stretchStart = now;
                CurrentApp = app;
            }
            _lastPoll = now;
        }
        if (counted) OnPropertyChanged(nameof(TodayMs));
    }
}
