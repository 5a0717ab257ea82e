// Stand-in for the Windows microphone (NAudio's WaveInEvent): an IWaveIn that produces a 440 Hz
// tone in real time, a tenth of a second a buffer.
using System.Buffers.Binary;
using NAudio.Wave;

namespace Zenbevo.Hosts;

public sealed class ToneMicrophone : IWaveIn
{
    private readonly object _lock = new();
    private Timer? _timer;
    private long _samples;

    public WaveFormat WaveFormat { get; set; } = new(16000, 16, 1);

    /// <summary>Bytes handed out through DataAvailable so far.</summary>
    public long BytesProduced => _samples * WaveFormat.BlockAlign;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording() => _timer = new Timer(_ => Produce(), null, 100, 100);

    public void StopRecording()
    {
        lock (_lock)
        {
            if (_timer == null) return;
            _timer.Dispose();
            _timer = null;
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose() => StopRecording();

    private void Produce()
    {
        lock (_lock)
        {
            if (_timer == null) return;
            var count = WaveFormat.SampleRate / 10;
            var buffer = new byte[count * 2];
            for (var i = 0; i < count; i++, _samples++)
            {
                var value = Math.Sin(2 * Math.PI * 440 * _samples / WaveFormat.SampleRate) * short.MaxValue / 4;
                BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(i * 2), (short)value);
            }
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        }
    }
}
