using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Serenity.Services;

namespace Serenity.Converters;

/// <summary>
/// Gives the picture of a button for the state it is bound to. Pictures live under
/// Resources/Default and are loaded once.
/// </summary>
public abstract class StateImageConverter : IValueConverter
{
    private static readonly Dictionary<string, Bitmap> Images = new();

    /// <summary>Name of the picture, without folder and extension, for the bound value.</summary>
    protected abstract string ImageFor(object? value);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string name = ImageFor(value);
        if (!Images.TryGetValue(name, out var image))
        {
            image = new Bitmap(AssetLoader.Open(new Uri($"avares://Serenity.Core/Resources/Default/{name}.png")));
            Images[name] = image;
        }

        return image;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>Black while the bound flag is set, gray otherwise.</summary>
    protected static string ByFlag(object? value, string name) => (value is true ? "Black" : "Gray") + name;
}

/// <summary>Bound to IsPlaying: the play button is pressed in while a song plays.</summary>
public class PlayConverter : StateImageConverter
{
    protected override string ImageFor(object? value) => ByFlag(value is not true, "Play");
}

/// <summary>Bound to IsPlaying.</summary>
public class PauseConverter : StateImageConverter
{
    protected override string ImageFor(object? value) => ByFlag(value, "Pause");
}

/// <summary>Bound to IsPausedOrPlaying.</summary>
public class StopConverter : StateImageConverter
{
    protected override string ImageFor(object? value) => ByFlag(value, "Stop");
}

/// <summary>Bound to IsPlayListPopulated.</summary>
public class NextConverter : StateImageConverter
{
    protected override string ImageFor(object? value) => ByFlag(value, "Next");
}

/// <summary>Bound to CanGoToPrevious.</summary>
public class PreviousConverter : StateImageConverter
{
    protected override string ImageFor(object? value) => ByFlag(value, "Previous");
}

/// <summary>Bound to IsPlayListPopulated.</summary>
public class SubtractFromPlayListConverter : StateImageConverter
{
    protected override string ImageFor(object? value) => ByFlag(value, "PlayListSubtract");
}

/// <summary>Bound to PlayerStatus.Random: one picture for each <see cref="RandomType"/>.</summary>
public class RandomConverter : StateImageConverter
{
    protected override string ImageFor(object? value) => value switch
    {
        (int)RandomType.Random => "BlackRandom",
        (int)RandomType.NoRepeat => "BlackNoRepeat",
        _ => "GrayRandom"
    };
}
