namespace Serenity.Launcher.Services.Contracts;

/// <summary>Asks the user to confirm; true when they did.</summary>
public interface IDialogService
{
    Task<bool> ShowAsync(DialogRequest request);
}

public enum DialogTone
{
    Neutral,
    Success,
    Warning,
    Danger,
}
