using Avalonia;
using Avalonia.Controls;

namespace Serenity.Services;

/// <summary>
/// Keeps each window's position and size in settings.ini, one section per window (by default the
/// window's class name).
/// </summary>
public class WindowStateService : IWindowStateService
{
    private readonly ISettingsService _settings;

    public WindowStateService(ISettingsService settings)
    {
        _settings = settings;
    }

    public void Load(Window window) => TryLoad(window, window.GetType().Name);

    public void Save(Window window) => Save(window, window.GetType().Name);

    public bool TryLoad(Window window, string section)
    {
        var file = _settings.SettingsFile;
        int width = file.ReadSetting(section, "Width", 0);
        int height = file.ReadSetting(section, "Height", 0);
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        window.Width = width;
        window.Height = height;
        window.Position = new PixelPoint(file.ReadSetting(section, "Left", 0), file.ReadSetting(section, "Top", 0));
        return true;
    }

    public void Save(Window window, string section)
    {
        // A maximized or minimized window's place is not the one to come back to.
        if (window.WindowState != WindowState.Normal)
        {
            return;
        }

        var file = _settings.SettingsFile;
        file.WriteSetting(section, "Left", window.Position.X);
        file.WriteSetting(section, "Top", window.Position.Y);
        file.WriteSetting(section, "Width", (int)Math.Round(window.ClientSize.Width));
        file.WriteSetting(section, "Height", (int)Math.Round(window.ClientSize.Height));
    }
}
