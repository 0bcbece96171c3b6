using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Serenity.Launcher.Controls;
using Serenity.Launcher.Infrastructure;

namespace Serenity.Launcher.Views;

public partial class ShellView : System.Windows.Controls.UserControl
{
    public ShellView()
    {
        InitializeComponent();

        // Every change of the page host's content runs the same page-in animation.
        // The handler is attached while the shell is loaded only.
        DependencyPropertyDescriptor contentDescriptor = DependencyPropertyDescriptor
            .FromProperty(System.Windows.Controls.ContentControl.ContentProperty, typeof(System.Windows.Controls.ContentControl));
        EventHandler onPageChanged = (_, _) => AnimatePageIn();
        // AddValueChanged keeps a reference to the handler. Removing it on Unloaded lets the shell
        // be released once it leaves the tree.
        Loaded += (_, _) => contentDescriptor.AddValueChanged(PageHost, onPageChanged);
        Unloaded += (_, _) => contentDescriptor.RemoveValueChanged(PageHost, onPageChanged);

        // Escape anywhere in the shell closes an open account menu.
        PreviewKeyDown += (_, e) =>
        {
            // Escape is marked handled only while the menu is open, so otherwise it passes on.
            if (e.Key == Key.Escape && AccountPopup.IsOpen)
            {
                AccountPopup.IsOpen = false;
                e.Handled = true;
            }
        };
    }

    // Toggles the account menu; opened from the keyboard, focus moves to its first row.
    private void OnAccountMenu(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = !AccountPopup.IsOpen;
        // When opened with the mouse, focus stays on the button. The keyboard focus move is
        // deferred until the open has been processed.
        if (AccountPopup.IsOpen && InputManager.Current.MostRecentInputDevice is KeyboardDevice)
            Dispatcher.BeginInvoke(() => FirstMenuRow.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    // A new page fades in and rises 8px over 200ms with a cubic ease-out.
    // Reduced motion skips the animation.
    private void AnimatePageIn()
    {
        // Content that changes while the shell is not loaded shows at once, with no animation.
        if (Motion.Reduced || !IsLoaded) return;
        var time = TimeSpan.FromMilliseconds(200);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Each call restarts both animations from their start values and replaces any fade still
        // running.
        PageHost.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, time) { EasingFunction = ease });
        PageShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(8, 0, time) { EasingFunction = ease });
    }

    private void OnMenuRowClick(object sender, RoutedEventArgs e)
    {
        // Any menu row closes the popup.
        AccountPopup.IsOpen = false;
    }

    // Escape inside the menu closes it and returns focus to the menu button.
    private void OnAccountPopupKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            AccountPopup.IsOpen = false;
            // Focus goes back to the button so keyboard users aren't left inside the closed popup.
            AccountMenuButton.Focus();
            e.Handled = true;
        }
    }
}
