using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Serenity.Models;
using Serenity.Services;

namespace Serenity.Converters;

/// <summary>
/// Row background of the playlist: tracks that could not be read stand out.
/// </summary>
public class AudioRowBackgroundConverter : IValueConverter
{
    private static readonly IBrush Invalid = new SolidColorBrush(Color.Parse("#5A2A2A"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Audio { IsValid: false } ? Invalid : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// A path shown as its file name without extension.
/// </summary>
public class FullPathToFilenameNoExtConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string path ? Path.GetFileNameWithoutExtension(path) : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Values: the random mode and the track's HasPlayed. In no-repeat mode a played track is dimmed.
/// </summary>
public class RandomToBrushesConverter : IMultiValueConverter
{
    private static readonly IBrush Normal = new SolidColorBrush(Color.Parse("#D3D3D3"));
    private static readonly IBrush Played = new SolidColorBrush(Color.Parse("#707070"));

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count == 2 && values[0] is (int)RandomType.NoRepeat && values[1] is true ? Played : Normal;
}

/// <summary>
/// A time as minutes and seconds, "00:00".
/// </summary>
public class TimeSpanToDurationConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TimeSpan time
            ? $"{(int)time.TotalMinutes:00}:{time.Seconds:00}"
            : "00:00";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// A time as the seconds of a slider, both ways.
/// </summary>
public class TimeSpanToSliderConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TimeSpan time ? time.TotalSeconds : 0d;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is double seconds ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
}

/// <summary>
/// The random mode as the three states of a toggle: Next is unchecked, Random checked and
/// NoRepeat indeterminate, so each click moves to the next mode.
/// </summary>
public class ByteToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        (int)RandomType.Random => true,
        (int)RandomType.NoRepeat => null,
        _ => false
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        true => (int)RandomType.Random,
        false => (int)RandomType.Next,
        _ => (int)RandomType.NoRepeat
    };
}
