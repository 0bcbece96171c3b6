using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.Services;

/// <summary>Opens Account Server pages in the user's browser. Routes are resolved against the
/// configured Account Server URI and refused if they'd leave it.</summary>
public sealed class BrowserService : IBrowserService
{
    private readonly LauncherConfig ft;

    private readonly ILogService fu;

    /// <param name="log">The persistent log for failures to open the browser.</param>
    public BrowserService(LauncherConfig config, ILogService log)
    {
        ft = config;
        fu = log;
    }

    /// <summary>Starting the browser throws
    /// <see cref="System.ComponentModel.Win32Exception"/> when no handler is registered.</summary>
    public void OpenWebsite(string path)
    {
        var uri = new Uri(ft.ServerUri, path.TrimStart('/'));
        if (uri.GetLeftPart(UriPartial.Authority) != ft.Origin)
        {
            return;
        }

        try
        {
            // UseShellExecute opens the default browser.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            fu.Error("Could not open the browser.", ex);
        }
    }
}
