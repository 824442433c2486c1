// Stand-in for NAudio.WinMM's WaveOutEvent, the Windows audio output device; compiled on
// non-Windows only (see README). It plays to no device: the provider is pulled in real-time-sized
// buffers on a background thread and the samples are dropped, so meters in the chain still see
// the real audio.
using System.Diagnostics;

namespace NAudio.Wave;

/// <summary>
/// An output that consumes audio at its real rate and discards it.
/// </summary>
public class WaveOutEvent : IWavePlayer
{
    private readonly AutoResetEvent _wake = new(false);
    private IWaveProvider? _provider;
    private Thread? _thread;
    private volatile PlaybackState _state = PlaybackState.Stopped;

    public float Volume { get; set; } = 1f;
    public PlaybackState PlaybackState => _state;
    public WaveFormat OutputWaveFormat => _provider?.WaveFormat ?? throw new InvalidOperationException("Init çağrılmadı.");
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _provider = waveProvider;

    public void Play()
    {
        if (_provider == null) throw new InvalidOperationException("Init çağrılmadı.");
        var wasStopped = _state == PlaybackState.Stopped;
        _state = PlaybackState.Playing;
        _wake.Set();
        if (!wasStopped) return;
        _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WaveOutEvent" };
        _thread.Start();
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    /// <summary>
    /// Ends playback; PlaybackStopped is raised from the playback thread, as the real device does.
    /// </summary>
    public void Stop()
    {
        if (_state == PlaybackState.Stopped) return;
        _state = PlaybackState.Stopped;
        _wake.Set();
        var thread = _thread;
        if (thread != null && thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(2));
    }

    private void PlaybackThread()
    {
        Exception? error = null;
        try
        {
            var format = _provider!.WaveFormat;
            var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign)];
            var clock = Stopwatch.StartNew();
            var played = TimeSpan.Zero;
            while (_state != PlaybackState.Stopped)
            {
                if (_state == PlaybackState.Paused)
                {
                    clock.Stop();
                    _wake.WaitOne();
                    clock.Start();
                    continue;
                }
                var read = _provider.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                played += TimeSpan.FromSeconds((double)read / format.AverageBytesPerSecond);
                var ahead = played - clock.Elapsed;
                if (ahead > TimeSpan.Zero) _wake.WaitOne(ahead);
            }
        }
        catch (Exception e)
        {
            error = e;
        }
        _state = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose() => Stop();
}
