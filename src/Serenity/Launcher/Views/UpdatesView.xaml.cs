using System.Windows;
using System.Windows.Controls;
using Serenity.Launcher.ViewModels;

namespace Serenity.Launcher.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView() => InitializeComponent();

    // The update list loads the first time the page is shown.
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again on each return to the page. Any other DataContext type skips
        // loading.
        if (DataContext is UpdatesViewModel updates)
            await updates.EnsureLoadedAsync();
    }
}
