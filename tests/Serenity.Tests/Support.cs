using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;

// The tests change environment variables (HOME, XDG_*) and share one X display: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Serenity.Tests;

/// <summary>The player's App on Avalonia's headless platform.</summary>
public static class HeadlessEntry
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}

public static class Support
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessEntry));

    /// <summary>Runs the body on the headless UI thread.</summary>
    public static void OnUi(Func<Task> body) => Session.Dispatch(async () => { await body(); return 0; }, default).GetAwaiter().GetResult();

    /// <summary>
    /// The services as Program.Main and App.OnFrameworkInitializationCompleted compose them on the
    /// desktop; <paramref name="replace"/> registers stand-ins after the program's own.
    /// </summary>
    public static ServiceProvider ProgramServices(Action<IServiceCollection>? replace = null)
    {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        App.ConfigurePlatformServices = typeof(Program).GetMethod("RegisterPlatformServices", Hidden)!
            .CreateDelegate<Action<IServiceCollection>>() + replace;
        var app = (App)Application.Current!;
        typeof(App).GetMethod("InitializeApplication", Hidden)!.Invoke(app, null);
        typeof(App).GetMethod("ConfigureServices", Hidden)!.Invoke(app, null);
        return (ServiceProvider)typeof(App).GetField("serviceProvider", Hidden)!.GetValue(app)!;
    }

    public static async Task Until(Func<bool> condition, int milliseconds = 5000)
    {
        for (int waited = 0; waited < milliseconds && !condition(); waited += 20)
        {
            await Task.Delay(20);
        }
        Assert.True(condition(), "condition not reached in time");
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory("serenity-").FullName;

    /// <summary>Writes a 16-bit mono PCM WAV of a 440 Hz tone.</summary>
    public static string Wav(string path, double seconds)
    {
        const int Rate = 8000;
        int samples = (int)(Rate * seconds);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + samples * 2);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(Rate);
        writer.Write(Rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(samples * 2);
        for (int i = 0; i < samples; i++)
        {
            writer.Write((short)(Math.Sin(2 * Math.PI * 440 * i / Rate) * 8000));
        }
        return path;
    }

    /// <summary>Sets environment variables for the test and puts the old values back on Dispose.</summary>
    public sealed class Environment : IDisposable
    {
        private readonly Dictionary<string, string?> saved = new();

        public Environment(params (string Name, string? Value)[] values)
        {
            foreach (var (name, value) in values)
            {
                saved[name] = System.Environment.GetEnvironmentVariable(name);
                System.Environment.SetEnvironmentVariable(name, value);
            }
        }

        public void Dispose()
        {
            foreach (var (name, value) in saved)
            {
                System.Environment.SetEnvironmentVariable(name, value);
            }
        }
    }
}
