/*
 * Keeps a stack of at most three toasts for the view to bind to. Show adds each toast on the UI
 * dispatcher, drops the oldest once there are more than three, and schedules the toast's own
 * removal with a timer. The Dismiss command removes a toast early.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Services.Contracts;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace Serenity.Launcher.Services;

/// <summary>Action feedback, not fatal errors.</summary>
public sealed partial class ToastService : ObservableObject, IToastService
{
    public ObservableCollection<ToastItem> Items { get; } = new();

    public void Show(string title, string? message = null, ToastKind kind = ToastKind.Info)
    {
        // Runs on the UI dispatcher so the collection and the timer are touched from that thread
        // only. Callers on other threads block until the toast is added.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var item = new ToastItem(title, message, kind);
            Items.Add(item);
            // Trims from the front: adding a fourth toast removes index 0, the oldest, which
            // leaves three.
            while (Items.Count > 3)
            {
                Items.RemoveAt(0);
            }

            // Error toasts linger longer.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 6 : 4) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // Removing by reference does nothing if the item was already dismissed or trimmed.
                Items.Remove(item);
            };
            timer.Start();
        });
    }

    [RelayCommand]
    private void Dismiss(ToastItem item) => Items.Remove(item);
}

/// <summary>A single toast on the stack.</summary>
public sealed class ToastItem : ObservableObject
{
    public ToastItem(string title, string? message, ToastKind kind)
    {
        Title = title;
        Message = message;
        Kind = kind;
    }

    public string Title { get; }

    public string? Message { get; }

    public ToastKind Kind { get; }
}
