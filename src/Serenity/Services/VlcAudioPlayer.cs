using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace Serenity.Services;

/// <summary>
/// Plays audio through libvlc (LibVLCSharp). On Linux the system's libvlc.so.5 is used. The
/// environment variable SERENITY_VLC_AOUT picks the audio output module, e.g. "adummy" on a
/// machine with no sound card. Events are raised on libvlc's threads. The track's title, artist
/// and cover, and the play state, go to the desktop's media controls through MPRIS on the D-Bus
/// session bus (<see cref="MprisMediaPlayer"/>).
/// </summary>
public sealed class VlcAudioPlayer : IAudioPlayer
{
    private readonly LibVLC _libVlc;
    private readonly MediaPlayer _player;
    private readonly MprisMediaPlayer _mpris;
    private bool _disposed;

    public event EventHandler? MediaEnded;

    public event EventHandler? IsPlayingChanged;

    static VlcAudioPlayer()
    {
        // LibVLCSharp imports "libvlc", which Debian ships only as libvlc.so.5 (without libvlc-dev).
        NativeLibrary.SetDllImportResolver(typeof(LibVLC).Assembly, (name, assembly, path) =>
            name == "libvlc" && OperatingSystem.IsLinux() && NativeLibrary.TryLoad("libvlc.so.5", out var handle)
                ? handle
                : IntPtr.Zero);
        Core.Initialize();
    }

    public VlcAudioPlayer()
    {
        var options = new List<string> { "--no-video" };
        var audioOutput = Environment.GetEnvironmentVariable("SERENITY_VLC_AOUT");
        if (!string.IsNullOrEmpty(audioOutput))
        {
            options.Add("--aout=" + audioOutput);
        }

        _libVlc = new LibVLC(options.ToArray());
        _player = new MediaPlayer(_libVlc);
        _player.EndReached += (s, e) => MediaEnded?.Invoke(this, EventArgs.Empty);
        _player.Playing += (s, e) => IsPlayingChanged?.Invoke(this, EventArgs.Empty);
        _player.Paused += (s, e) => IsPlayingChanged?.Invoke(this, EventArgs.Empty);
        _player.Stopped += (s, e) => IsPlayingChanged?.Invoke(this, EventArgs.Empty);
        _mpris = new MprisMediaPlayer(this);
        _player.EndReached += (s, e) => _mpris.SetStatus("Stopped");
        _player.Playing += (s, e) => _mpris.SetStatus("Playing");
        _player.Paused += (s, e) => _mpris.SetStatus("Paused");
        _player.Stopped += (s, e) => _mpris.SetStatus("Stopped");
    }

    // Read by play-state events that the view model posts to the UI thread, which may run after Dispose.
    public bool IsPlaying => !_disposed && _player.IsPlaying;

    public TimeSpan Position
    {
        get => TimeSpan.FromMilliseconds(Math.Max(0, _player.Time));
        set => _player.Time = (long)value.TotalMilliseconds;
    }

    public TimeSpan Duration => TimeSpan.FromMilliseconds(Math.Max(0, _player.Length));

    public void Open(Uri source, string title, string artist, byte[]? art)
    {
        // The player keeps its own reference to the media.
        using var media = new Media(_libVlc, source);
        _player.Media = media;
        _mpris.SetTrack(title, artist, art);
    }

    public void Play() => _player.Play();

    public void Pause() => _player.SetPause(true);

    public void Stop() => _player.Stop();

    /// <summary>Both the view model and the service container dispose the player: once is done.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _mpris.Dispose();
        _player.Dispose();
        _libVlc.Dispose();
    }
}
