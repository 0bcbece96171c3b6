namespace Serenity.Services;

/// <summary>
/// How the next track is chosen; stored as an int in PlayerStatus.Random and the settings.
/// </summary>
public enum RandomType
{
    Next = 0,
    Random = 1,
    NoRepeat = 2
}
