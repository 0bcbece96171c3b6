using System.Runtime.InteropServices;
using Microsoft.Win32;
using Serenity.Utilities;

namespace Serenity.Services;

/// <summary>
/// Makes the player the opener of the supported audio files for the current user: on Windows
/// through the user's classes in the registry, on Linux through a desktop entry in
/// $XDG_DATA_HOME/applications (~/.local/share) and the defaults in $XDG_CONFIG_HOME/mimeapps.list
/// (~/.config).
/// </summary>
public class FileAssociationService : IFileAssociationService
{
    private const string ProgId = "Serenity.AudioFile";
    private const string DesktopFileName = "serenity.desktop";

    // The extensions the playlist accepts, with their MIME types for Linux desktops.
    private static readonly (string Extension, string MimeType)[] AudioTypes =
    {
        (".mp3", "audio/mpeg"), (".flac", "audio/flac"), (".wav", "audio/x-wav"), (".m4a", "audio/mp4"),
        (".aac", "audio/aac"), (".ogg", "audio/ogg"), (".wma", "audio/x-ms-wma")
    };

    public bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    public bool RegisterAudioFiles()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                RegisterWindows();
                return true;
            }
            if (OperatingSystem.IsLinux())
            {
                RegisterLinux();
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Not allowed to write the entries: the settings view shows no confirmation and nothing else changes.
        }
        return false;
    }

    /// <summary>The command line that opens a file, quoted; a player started by "dotnet" names its dll too.</summary>
    private static string OpenCommand()
    {
        var process = Environment.ProcessPath ?? string.Empty;
        var entry = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        return Path.GetFileNameWithoutExtension(process) == "dotnet" && !string.IsNullOrEmpty(entry)
            ? $"\"{process}\" \"{entry}\""
            : $"\"{process}\"";
    }

    private static void RegisterWindows()
    {
        using (var progId = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}"))
        {
            progId.SetValue(string.Empty, "Serenity audio file");
            using var command = progId.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, OpenCommand() + " \"%1\"");
        }

        foreach (var (extension, _) in AudioTypes)
        {
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{extension}");
            key.SetValue(string.Empty, ProgId);
            using var openWith = key.CreateSubKey("OpenWithProgids");
            openWith.SetValue(ProgId, string.Empty);
        }

        // Tells the shell that associations changed (SHCNE_ASSOCCHANGED).
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    private static void RegisterLinux()
    {
        var home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrEmpty(dataHome))
        {
            dataHome = Path.Combine(home, ".local", "share");
        }
        if (string.IsNullOrEmpty(configHome))
        {
            configHome = Path.Combine(home, ".config");
        }

        var applications = Path.Combine(dataHome, "applications");
        Directory.CreateDirectory(applications);
        File.WriteAllLines(Path.Combine(applications, DesktopFileName), new[]
        {
            "[Desktop Entry]",
            "Type=Application",
            "Name=Serenity",
            "Comment=Audio player",
            $"Exec={OpenCommand()} %f",
            "Terminal=false",
            "Categories=AudioVideo;Audio;Player;",
            "MimeType=" + string.Concat(AudioTypes.Select(t => t.MimeType + ";"))
        });

        Directory.CreateDirectory(configHome);
        var mimeApps = new SettingsFile(Path.Combine(configHome, "mimeapps.list"));
        foreach (var (_, mimeType) in AudioTypes)
        {
            mimeApps.WriteSetting("Default Applications", mimeType, DesktopFileName);
        }
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
