/*
 * User control whose only code loads its XAML-defined layout at construction.
 */
using System.Windows.Controls;

namespace Serenity.Launcher.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
