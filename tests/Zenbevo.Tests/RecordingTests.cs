/*
 * Records real audio from the tone microphone while a fake clock drives the shown duration, then
 * stops and checks the upload, the polling for a result and the saved title. A second test expects
 * a stop with no signed-in session to leave neither a status nor a title.
 */
using Microsoft.Extensions.Time.Testing;
using NAudio.Wave;
using Zenbevo.Hosts;

namespace Zenbevo.Tests;

public class RecordingTests
{
    private readonly FakeTimeProvider _time = new();
    private readonly ToneMicrophone _microphone = new();

    [Fact]
    public async Task RecordingIsUploadedProcessedAndSaved()
    {
        var state = TestApp.Create(_time, microphone: _microphone);
        await state.SignInAsync(TestApp.Email, TestApp.Password);
        var statuses = new List<string?>();
        state.Recorder.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(state.Recorder.ProcessingStatus)) statuses.Add(state.Recorder.ProcessingStatus);
        };

        await state.Recorder.StartRecordingAsync("zoom");
        Assert.True(state.Recorder.IsRecording);
        // The tone microphone runs on a real timer, so this waits in real time, up to 50 × 100 ms,
        // until more than 1.2 seconds of audio exist; at 16 kHz, 16-bit mono that is 32000 × 1.2 =
        // 38400 bytes.
        for (var i = 0; i < 50 && _microphone.BytesProduced < _microphone.WaveFormat.AverageBytesPerSecond * 1.2; i++)
            await Task.Delay(100);
        // Only the shown duration follows the fake clock; the recorded audio stays about a second
        // long.
        _time.Seconds(65);
        Assert.Equal("01:05", state.Recorder.FormattedDuration);
        await DriveAsync(state.Recorder.StopRecordingAsync());

        var length = TimeSpan.FromSeconds((double)_microphone.BytesProduced / _microphone.WaveFormat.AverageBytesPerSecond);
        Assert.True(length > TimeSpan.FromSeconds(1));
        Assert.Equal($"zoom meeting ({length:m\\:ss})", state.Recorder.LastCompletedTitle);
        Assert.Equal(["Uploading", "Transcribing", null], statuses);
        Assert.False(state.Recorder.IsRecording);
    }

    [Fact]
    public async Task FailedUploadLeavesNoStatus()
    {
        var state = TestApp.Create(_time, microphone: _microphone);
        // No sign-in here, so the server refuses the upload.
        await state.Recorder.StartRecordingAsync(null);
        await Task.Delay(300);
        await DriveAsync(state.Recorder.StopRecordingAsync());
        Assert.Null(state.Recorder.ProcessingStatus);
        Assert.Null(state.Recorder.LastCompletedTitle);
    }

    /// <summary>Moves the clock on past each 2-second poll until the stop has finished.</summary>
    private async Task DriveAsync(Task stopping)
    {
        // Gives up after 100 rounds, about five seconds of real time, and the await below then
        // rethrows any failure of the stop.
        for (var i = 0; i < 100 && !stopping.IsCompleted; i++)
        {
            await Task.Delay(50);
            _time.Advance(TimeSpan.FromSeconds(2));
        }
        await stopping;
    }
}
