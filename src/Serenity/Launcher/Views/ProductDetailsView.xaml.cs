using System.Windows;
using System.Windows.Controls;

namespace Serenity.Launcher.Views;

public partial class ProductDetailsView : UserControl
{
    // Below this width the action column moves beneath the license meter.
    private const double StackBelowWidth = 520;

    public ProductDetailsView() => InitializeComponent();

    // The action column sits beside the license meter and stacks below it when
    // the grid gets narrow.
    private void OnLicenseGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // At exactly 520 the actions stay beside the meter.
        bool stacked = e.NewSize.Width < StackBelowWidth;
        Grid.SetColumn(Actions, stacked ? 0 : 2);
        Grid.SetRow(Actions, stacked ? 1 : 0);
        Actions.Margin = stacked ? new Thickness(0, 18, 0, 0) : new Thickness(0);
        // When stacked, the gap and action columns collapse to zero so the meter gets the full
        // width. Side by side they take 18 and 210.
        GapColumn.Width = new GridLength(stacked ? 0 : 18);
        ActionColumn.Width = new GridLength(stacked ? 0 : 210);
    }
}
