using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenbevo.Services;

/// <summary>One stretch of time in one app.</summary>
public sealed record ActivityEvent(string App, DateTimeOffset StartedAt, DateTimeOffset EndedAt);

/// <summary>The events not yet sent, as kept in sync.json.</summary>
public sealed class SyncState
{
    public List<ActivityEvent> Pending { get; set; } = [];

    [JsonIgnore]
    public int PendingCount => Pending.Count;
}

/// <summary>
/// Queues activity events in the data folder and, while signed in, sends them to the account every
/// 30 seconds. Sent events leave the queue; those the server does not take stay for the next round.
/// </summary>
public sealed class SyncManager : ObservableObject
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly ApiClient _api;
    private readonly TimeProvider _time;
    private readonly string _path;
    private readonly SemaphoreSlim _sending = new(1, 1);
    private ITimer? _timer;

    public SyncManager(ApiClient api, string dataDir, TimeProvider time)
    {
        _api = api;
        _time = time;
        _path = Path.Combine(dataDir, "sync.json");
        State = File.Exists(_path)
            ? JsonSerializer.Deserialize<SyncState>(File.ReadAllText(_path), ApiClient.Json) ?? new SyncState()
            : new SyncState();
    }

    public SyncState State { get; }

    public void Start() => _timer ??= _time.CreateTimer(_ => _ = SyncAsync(), null, Interval, Interval);

    public void Enqueue(ActivityEvent activity)
    {
        lock (State)
        {
            State.Pending.Add(activity);
            Save();
        }
        OnPropertyChanged(nameof(State));
    }

    /// <summary>Sends every queued event, if signed in.</summary>
    public async Task SyncAsync()
    {
        if (_api.Token == null) return;
        await _sending.WaitAsync();
        try
        {
            ActivityEvent[] batch;
            lock (State) batch = State.Pending.ToArray();
            if (batch.Length == 0) return;
            try
            {
                await _api.PostAsync<JsonElement>("api/events", batch);
            }
            catch (HttpRequestException)
            {
                return;
            }
            lock (State)
            {
                State.Pending.RemoveRange(0, batch.Length);
                Save();
            }
            OnPropertyChanged(nameof(State));
        }
        finally
        {
            _sending.Release();
        }
    }

    private void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(State, ApiClient.Json));
}
