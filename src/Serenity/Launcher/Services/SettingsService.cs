/*
 * Keeps launcher preferences in one observable object, loaded once when the service is built and
 * rewritten in full after every property change. Loading falls back to defaults when the file is
 * missing, unreadable, malformed or deserializes to null, and failed saves are silently ignored.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Serenity.Launcher.Infrastructure;

namespace Serenity.Launcher.Services;

public sealed partial class LauncherSettings : ObservableObject
{
    /// <summary>
    /// Deserialization also starts from this constructor, so a saved file lacking a property keeps
    /// these defaults; DiagnosticLogging stays false.
    /// </summary>
    public LauncherSettings()
    {
        ShowPetals = true;
        // Reduced motion starts on when Windows has client-area animation turned off.
        ReducedMotion = !SystemParameters.ClientAreaAnimation;
        StartPage = StartPage.Products;
        CheckForUpdatesOnStart = true;
    }

    [ObservableProperty]
    public partial bool ShowPetals { get; set; }

    [ObservableProperty]
    public partial bool ReducedMotion { get; set; }

    [ObservableProperty]
    public partial StartPage StartPage { get; set; }

    [ObservableProperty]
    public partial bool DiagnosticLogging { get; set; }

    [ObservableProperty]
    public partial bool CheckForUpdatesOnStart { get; set; }
}

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public SettingsService()
    {
        Settings = Load();
        // Subscribing only after Load keeps the setters run during deserialization from writing
        // the file back.
        Settings.PropertyChanged += OnChanged;
    }

    public LauncherSettings Settings { get; }

    private static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.Settings))
            {
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(AppPaths.Settings))
                       ?? new LauncherSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Fall back to defaults; settings should never block the launcher from starting.
        }

        return new LauncherSettings();
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            AppPaths.Ensure();
            // Each change rewrites every setting as indented JSON, not just the one that changed.
            File.WriteAllText(AppPaths.Settings, JsonSerializer.Serialize(Settings, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure to remember a preference shouldn't disturb anything.
        }
    }
}
