using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Serenity.Launcher.Controls;

/// <summary>Looks up an <c>Icon.*</c> resource key, such as DialogRequest.IconKey, as its geometry.</summary>
public sealed class IconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string key ? Application.Current.TryFindResource(key) : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
