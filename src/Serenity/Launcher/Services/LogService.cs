/*
 * Passes Info and Error messages to a shared Write call, tagged with a level string and an
 * optional exception, and exposes the log folder from AppPaths.
 */
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.Services;

/// <summary>Persistent diagnostics.</summary>
public sealed partial class LogService : ILogService
{
    private readonly SettingsService fv;

    private readonly object _gate;

    public LogService(SettingsService settings)
    {
        fv = settings;
        _gate = new object();
    }

    public string LogDirectory => AppPaths.Logs;

    public void Info(string message) => Write("INFO", message, null);

    public void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);
}
