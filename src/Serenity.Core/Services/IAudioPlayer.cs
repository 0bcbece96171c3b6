namespace Serenity.Services;

/// <summary>
/// Plays one track at a time. The events may be raised off the UI thread.
/// </summary>
public interface IAudioPlayer : IDisposable
{
    event EventHandler? MediaEnded;

    event EventHandler? IsPlayingChanged;

    bool IsPlaying { get; }

    TimeSpan Position { get; set; }

    TimeSpan Duration { get; }

    /// <summary>
    /// Loads a track; title, artist and art (the embedded cover's bytes, or null) are handed on to
    /// the system media controls: on Linux the MPRIS media player the desktop player publishes on
    /// the D-Bus session bus. Windows' media controls are not joined.
    /// </summary>
    void Open(Uri source, string title, string artist, byte[]? art);

    void Play();

    void Pause();

    void Stop();
}
