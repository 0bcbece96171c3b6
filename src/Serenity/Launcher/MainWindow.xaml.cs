using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Serenity.Launcher.ViewModels;

namespace Serenity.Launcher;

public partial class MainWindow : Window
{
    // Focus to restore when the confirmation dialog closes.
    private IInputElement? _focusBeforeDialog;

    public MainWindow()
    {
        InitializeComponent();
        // StateChanged also fires when the system changes the state, such as a double-click on the
        // title bar, so the frame and glyph stay in step.
        StateChanged += (_, _) => UpdateMaximizeState();
    }

    private void OnMinimize(object sender, RoutedEventArgs e)
        => SystemCommands.MinimizeWindow(this);

    private void OnMaximize(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(this);
        else
            SystemCommands.MaximizeWindow(this);
    }

    private void OnClose(object sender, RoutedEventArgs e)
        => SystemCommands.CloseWindow(this);

    // Maximized, a window overhangs the screen by the frame's resize margin. The
    // margin equals that overhang, so the card fills the screen exactly; the
    // 1px edge is dropped there.
    private void UpdateMaximizeState()
    {
        bool maximized = WindowState == WindowState.Maximized;
        Frame.Margin = maximized ? new Thickness(7) : new Thickness(0);
        Frame.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
        MaxGlyph.Data = Geometry.Parse(
            maximized
                ? "M2.5,0.5 H9.5 V7.5 M0.5,2.5 H7.5 V9.5 H0.5 Z"
                : "M0.5,0.5 H9.5 V9.5 H0.5 Z");
        string label = maximized ? "Restore" : "Maximize";
        MaxButton.ToolTip = label;
        // The automation name follows the tooltip, so screen readers announce the action the
        // button will take next.
        System.Windows.Automation.AutomationProperties.SetName(MaxButton, label);
    }

    // On show, the dialog takes the request's tone and focuses Confirm; on hide,
    // focus goes back to where it was if that element is still visible.
    private void OnDialogVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            // Captured before focus moves into the dialog, so it is the element that had focus
            // outside it.
            _focusBeforeDialog = Keyboard.FocusedElement;
            ApplyDialogTone();
            // Deferred to Input priority so Focus runs after the visibility change has been
            // processed.
            Dispatcher.BeginInvoke(() => DialogConfirm.Focus(),
                System.Windows.Threading.DispatcherPriority.Input);
        }
        else if (_focusBeforeDialog is UIElement restore && restore.IsVisible)
        {
            restore.Focus();
        }
    }

    // The badge, icon and confirm button follow the tone of the request on screen.
    private void ApplyDialogTone()
    {
        // With no view model or no current request, the previous tone stays as it was.
        if ((DataContext as MainViewModel)?.Dialogs?.Current is not { } dialog) return;
        var (badge, edge, icon) = dialog.EffectiveTone switch
        {
            Services.Contracts.DialogTone.Warning =>
                ("Brush.NeutralBadge", "Brush.BorderStrong", "Brush.TextSecondary"),
            Services.Contracts.DialogTone.Danger =>
                ("Brush.DangerSoft", "Brush.DangerBorder", "Brush.Danger"),
            _ => ("Brush.AccentBadge", "Brush.AccentBadgeBorder", "Brush.Accent"),
        };
        DialogBadge.Background = (Brush)FindResource(badge);
        DialogBadge.BorderBrush = (Brush)FindResource(edge);
        DialogIcon.Foreground = (Brush)FindResource(icon);
        // Style depends on Destructive, not on tone, so a Danger request that isn't destructive
        // keeps the primary button.
        DialogConfirm.Style = (Style)FindResource(
            dialog.Destructive ? "Button.DangerSoft" : "Button.Primary");

        // Without a cancel button, Confirm spans the whole button row.
        bool alone = string.IsNullOrEmpty(dialog.CancelText);
        Grid.SetColumn(DialogConfirm, alone ? 0 : 2);
        Grid.SetColumnSpan(DialogConfirm, alone ? 3 : 1);
    }
}
