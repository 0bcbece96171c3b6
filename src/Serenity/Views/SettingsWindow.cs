/*
 * Settings dialog whose bindings read from the SettingsViewModel passed in; the close button only
 * closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Serenity.ViewModels;

namespace Serenity.Views
{
    public partial class SettingsWindow : Window
    {
        private readonly SettingsViewModel vm;

        /// <summary>
        /// Leaves vm null and DataContext unset, so bindings have no source.
        /// </summary>
        public SettingsWindow() => InitializeComponent();

        public SettingsWindow(SettingsViewModel viewModel)
        {
            InitializeComponent();
            vm = viewModel;
            DataContext = vm;
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
