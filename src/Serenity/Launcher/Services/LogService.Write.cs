using System.IO;

namespace Serenity.Launcher.Services;

public sealed partial class LogService
{
    /// <summary>Appends one line (and the exception, if any) to today's file in <see cref="LogDirectory"/>,
    /// only while diagnostic logging is on. A failure to log never disturbs the launcher.</summary>
    private void Write(string level, string message, Exception? ex)
    {
        if (!fv.Settings.DiagnosticLogging) return;
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}{Environment.NewLine}";
        if (ex is not null) line += ex + Environment.NewLine;
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, $"launcher-{DateTime.Now:yyyy-MM-dd}.log"), line);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Diagnostics are best effort.
        }
    }
}
