using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Models;
using Serenity.Services;
using Serenity.Views;

namespace Serenity.Tests;

public class MainWindowTests
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    [Fact]
    public void MainWindowFromTheProgramsCompositionShowsTheRestoredPlaylist()
    {
        var data = Support.TempFolder();
        using var user = new Support.Environment(("XDG_DATA_HOME", data), ("SERENITY_VLC_AOUT", "adummy"));
        var folder = Directory.CreateDirectory(Path.Combine(data, "Serenity")).FullName;
        var first = Support.Wav(Path.Combine(data, "Artist - First.wav"), 1);
        var second = Support.Wav(Path.Combine(data, "Artist - Second.wav"), 1);
        new PlaylistService(folder).WriteDefaultPlaylist(new[] { first, second }
            .Select(path => new Audio { Source = path, Filename = path, Duration = TimeSpan.FromSeconds(1), IsValid = true }).ToList());
        File.WriteAllLines(Path.Combine(folder, "settings.ini"), new[] { "[Reproduction]", "Last played=" + second });

        Support.OnUi(async () =>
        {
            // What Program.Main and App.OnFrameworkInitializationCompleted do on the desktop.
            App.ConfigurePlatformServices = typeof(Program).GetMethod("RegisterPlatformServices", Hidden)!
                .CreateDelegate<Action<IServiceCollection>>();
            var app = (App)Application.Current!;
            typeof(App).GetMethod("InitializeApplication", Hidden)!.Invoke(app, null);
            typeof(App).GetMethod("ConfigureServices", Hidden)!.Invoke(app, null);
            using var services = (ServiceProvider)typeof(App).GetField("serviceProvider", Hidden)!.GetValue(app)!;

            var window = services.GetRequiredService<MainWindow>();
            window.Show();
            var table = window.FindControl<TableView>("PlaylistTable")!;
            await Support.Until(() => Titles(window).Contains("Artist - Second"));
            Assert.Contains("Artist - First", Titles(window));
            Assert.Equal(second, (table.SelectedItem as Audio)?.Source);
            window.Close();
        });
    }

    private static List<string?> Titles(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
}
