/*
 * User control code-behind whose constructor only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace Serenity.Launcher.Views;

public partial class LicensesView : UserControl
{
    public LicensesView() => InitializeComponent();
}
