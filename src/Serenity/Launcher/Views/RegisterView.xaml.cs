/*
 * User control whose constructor only builds the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace Serenity.Launcher.Views;

public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        InitializeComponent();
    }
}
