using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;

namespace TorveLin.Services;

/// <summary>
/// Plays a list of song files one after another and starts over after the last one, until Stop,
/// as background music does.
/// </summary>
public class AudioPlayerService : IDisposable
{
    private readonly object _sync = new();
    private List<string> _files = [];
    private int _index;
    private IWavePlayer? _waveOut;
    private MediaFoundationReader? _reader;

    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;
    public string? CurrentFile { get; private set; }

    /// <summary>
    /// Replaces whatever is playing with the given files, starting at the first one. An empty
    /// list only stops the player.
    /// </summary>
    public void Play(IEnumerable<string> files)
    {
        lock (_sync)
        {
            Stop();
            _files = files.ToList();
            _index = 0;
            if (_files.Count > 0) PlayCurrent();
        }
    }

    private void PlayCurrent()
    {
        CurrentFile = _files[_index];
        _reader = new MediaFoundationReader(CurrentFile);
        _waveOut = new WaveOutEvent();
        _waveOut.PlaybackStopped += OnPlaybackStopped;
        _waveOut.Init(_reader);
        _waveOut.Play();
    }

    /// <summary>
    /// The device also raises PlaybackStopped when Stop is called; Stop unhooks the handler first,
    /// so only the end of a song moves on to the next one.
    /// </summary>
    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // The next song is opened off the device's own thread, which is still ending.
        Task.Run(() =>
        {
            lock (_sync)
            {
                if (!ReferenceEquals(sender, _waveOut)) return;
                Release();
                _index = (_index + 1) % _files.Count;
                try
                {
                    PlayCurrent();
                }
                catch
                {
                    Stop();
                }
            }
        });
    }

    public void Stop()
    {
        lock (_sync)
        {
            Release();
            _files = [];
            CurrentFile = null;
        }
    }

    private void Release()
    {
        if (_waveOut != null)
        {
            _waveOut.PlaybackStopped -= OnPlaybackStopped;
            _waveOut.Stop();
            _waveOut.Dispose();
            _waveOut = null;
        }
        _reader?.Dispose();
        _reader = null;
    }

    public void Dispose() => Stop();
}
