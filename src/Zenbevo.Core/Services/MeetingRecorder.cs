using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.Wave;
using Zenbevo.Helpers;

namespace Zenbevo.Services;

/// <summary>
/// Records the microphone to a temp WAV file, then uploads it for the server to transcribe and
/// follows its processing until the recording is saved.
/// </summary>
public sealed class MeetingRecorder : ObservableObject
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly ApiClient _api;
    private readonly Func<IWaveIn> _microphone;
    private readonly TimeProvider _time;
    private IWaveIn? _waveIn;
    private ITimer? _clock;
    private Task? _stopped;
    private string _path = "";
    private string _app = "";
    private DateTimeOffset _startedAt;
    private string? _processingStatus;
    private string? _lastCompletedTitle;

    public MeetingRecorder(ApiClient api, Func<IWaveIn> microphone, TimeProvider time)
    {
        _api = api;
        _microphone = microphone;
        _time = time;
    }

    public bool IsRecording => _waveIn != null;

    public string FormattedDuration => DateHelpers.FormatClock(IsRecording ? _time.GetUtcNow() - _startedAt : TimeSpan.Zero);

    public string? ProcessingStatus
    {
        get => _processingStatus;
        private set => SetProperty(ref _processingStatus, value);
    }

    public string? LastCompletedTitle
    {
        get => _lastCompletedTitle;
        private set => SetProperty(ref _lastCompletedTitle, value);
    }

    public Task StartRecordingAsync(string? app)
    {
        if (IsRecording) return Task.CompletedTask;
        _app = app ?? "unknown";
        _path = Path.Combine(Path.GetTempPath(), $"zenbevo-recording-{Guid.NewGuid():N}.wav");
        var waveIn = _microphone();
        var writer = new WaveFileWriter(_path, waveIn.WaveFormat);
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        waveIn.DataAvailable += (_, e) => writer.Write(e.Buffer, 0, e.BytesRecorded);
        waveIn.RecordingStopped += (_, _) =>
        {
            writer.Dispose();
            stopped.TrySetResult();
        };
        _waveIn = waveIn;
        _stopped = stopped.Task;
        _startedAt = _time.GetUtcNow();
        _clock = _time.CreateTimer(_ => OnPropertyChanged(nameof(FormattedDuration)), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        waveIn.StartRecording();
        OnPropertyChanged(nameof(IsRecording));
        return Task.CompletedTask;
    }

    public async Task StopRecordingAsync()
    {
        if (_waveIn is not { } waveIn) return;
        // A new recording may start while this one uploads, so its file and app are kept here.
        var (path, app) = (_path, _app);
        _clock!.Dispose();
        waveIn.StopRecording();
        await _stopped!;
        waveIn.Dispose();
        _waveIn = null;
        OnPropertyChanged(nameof(IsRecording));

        ProcessingStatus = "Uploading";
        try
        {
            string id;
            using (var form = new MultipartFormDataContent())
            {
                form.Add(new StreamContent(File.OpenRead(path)), "file", "recording.wav");
                form.Add(new StringContent(app), "app");
                id = (await _api.PostAsync<RecordingAnswer>("api/recordings", form)).Id;
            }
            RecordingAnswer answer;
            while ((answer = await PollAsync(id)).Status != "completed")
                ProcessingStatus = answer.Status;
            LastCompletedTitle = answer.Title;
        }
        catch (HttpRequestException)
        {
            // The recording is lost; the section goes back to idle.
        }
        finally
        {
            ProcessingStatus = null;
            File.Delete(path);
        }
    }

    private async Task<RecordingAnswer> PollAsync(string id)
    {
        await Task.Delay(PollInterval, _time);
        return await _api.GetAsync<RecordingAnswer>($"api/recordings/{id}");
    }

    private sealed record RecordingAnswer(string Id, string? Status, string? Title);
}
