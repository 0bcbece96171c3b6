/*
 * User control code-behind holding nothing beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace Serenity.Launcher.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
