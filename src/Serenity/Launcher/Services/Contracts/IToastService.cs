/*
 * Contract for brief toast notifications with a title, an optional message and a kind.
 */
namespace Serenity.Launcher.Services.Contracts;

/// <summary>Short-lived feedback on an action.</summary>
public interface IToastService
{
    void Show(string title, string? message = null, ToastKind kind = ToastKind.Info);
}

public enum ToastKind
{
    Info,
    Success,
    Error,
}
