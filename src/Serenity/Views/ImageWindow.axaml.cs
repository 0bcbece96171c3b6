/*
 * Shows one image in a borderless-sized window matching the image's dimensions, and closes it as
 * soon as the window loses focus or is left-clicked.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Serenity.Views;

public partial class ImageWindow : Window
{
    public ObservableCollection<IImage> Image { get; set; }

    public ImageWindow()
    {
        // Holds a single default entry so the collection always has exactly one item.
        Image = new ObservableCollection<IImage>() { default };

        InitializeComponent();

        Deactivated += ImageWindow_Deactivated;
        PointerPressed += ImageWindow_PointerPressed;
    }

    public ImageWindow(IImage imageSource)
    {
        Image = new ObservableCollection<IImage>() { imageSource };

        InitializeComponent();

        // A null source keeps the window's default size.
        if (imageSource != null)
        {
            Width = imageSource.Size.Width;
            Height = imageSource.Size.Height;
        }

        Deactivated += ImageWindow_Deactivated;
        PointerPressed += ImageWindow_PointerPressed;
    }

    // Dismiss the window once it loses focus.
    private void ImageWindow_Deactivated(object sender, EventArgs e) => Close();

    private void ImageWindow_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // The handler is detached first so the deactivation caused by closing does not call
            // Close a second time.
            Deactivated -= ImageWindow_Deactivated;
            Close();
        }
    }
}
