namespace Serenity.Services;

/// <summary>
/// System-wide media keys. The events are raised off the UI thread.
/// </summary>
public interface IGlobalHotkeyService : IDisposable
{
    event EventHandler? PlayPausePressed;

    event EventHandler? StopPressed;

    event EventHandler? NextPressed;

    event EventHandler? PreviousPressed;

    void Start();
}
