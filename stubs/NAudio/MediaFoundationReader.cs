// Stand-in for NAudio.Wasapi's MediaFoundationReader, the Windows Media Foundation decoder;
// compiled on non-Windows only (see README). It hands on to Debian's ffmpeg, which decodes the
// file or URL to 16-bit stereo PCM at 44100 Hz on a pipe.
using System.Diagnostics;

namespace NAudio.Wave;

/// <summary>
/// A forward-only stream of the decoded audio of a file or URL.
/// </summary>
public class MediaFoundationReader : WaveStream
{
    private static readonly WaveFormat PcmFormat = new(44100, 16, 2);
    private readonly Process _ffmpeg;
    private readonly Stream _pcm;
    private byte[] _pending;
    private long _position;

    /// <summary>
    /// Opens the source at once and throws when ffmpeg cannot, as Media Foundation does.
    /// </summary>
    public MediaFoundationReader(string file)
    {
        var psi = new ProcessStartInfo("ffmpeg")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var arg in new[] { "-nostdin", "-hide_banner", "-loglevel", "error", "-i", file, "-vn", "-f", "s16le", "-ac", "2", "-ar", "44100", "pipe:1" })
            psi.ArgumentList.Add(arg);
        _ffmpeg = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg başlatılamadı.");
        var errors = _ffmpeg.StandardError.ReadToEndAsync();
        _pcm = _ffmpeg.StandardOutput.BaseStream;
        _pending = new byte[PcmFormat.BlockAlign];
        if (_pcm.ReadAtLeast(_pending, _pending.Length, throwOnEndOfStream: false) < _pending.Length)
        {
            _ffmpeg.WaitForExit();
            var message = errors.Result.Trim();
            Dispose(true);
            throw new InvalidOperationException($"Kaynak açılamadı: {file} {message}".Trim());
        }
    }

    public override WaveFormat WaveFormat => PcmFormat;

    /// <summary>
    /// Unknown: ffmpeg streams the audio without telling its length first.
    /// </summary>
    public override long Length => 0;

    public override bool CanSeek => false;

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var done = Math.Min(count, _pending.Length);
        _pending.AsSpan(0, done).CopyTo(buffer.AsSpan(offset));
        _pending = _pending[done..];
        done += _pcm.ReadAtLeast(buffer.AsSpan(offset + done, count - done), count - done, throwOnEndOfStream: false);
        _position += done;
        return done;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                if (!_ffmpeg.HasExited) _ffmpeg.Kill();
            }
            catch { }
            _ffmpeg.Dispose();
        }
        base.Dispose(disposing);
    }
}
