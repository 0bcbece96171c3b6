/*
 * Backs the settings page. It shows read-only profile and app details and writes the start-page
 * choice straight into the LauncherSettings passed in. Its commands open the log folder, open
 * account and support pages on the website, copy the UID and sign out, each handing the work to an
 * injected service.
 */
using System.IO;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services;
using Serenity.Launcher.Services.AuthServer;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>The signed-in profile and the launcher preferences.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly LauncherConfig fh;

    private readonly IBrowserService fi;

    private readonly IToastService fj;

    private readonly ILogService fk;

    private readonly INavigator fl;

    public SettingsViewModel(LauncherSettings settings, Account account, LauncherConfig config, IBrowserService browser, IToastService toasts, ILogService log, INavigator nav)
    {
        fh = config;
        fi = browser;
        fj = toasts;
        fk = log;
        fl = nav;
        Settings = settings;
        Account = account;
    }

    public LauncherSettings Settings { get; }

    public Account Account { get; }

    public string ServerHost => fh.DisplayHost;

    public string Version => AppInfo.Version;

    public string Copyright => AppInfo.Copyright;

    /// <summary>
    /// Shows only the first eight characters of the PC hash, upper-cased.
    /// </summary>
    public string PcFingerprint => PcIdentity.Hash[..8].ToUpperInvariant();

    /// <summary>Two explicit toggles stand in for an either/or choice — same value,
    /// clearer intent at the call site.</summary>
    public bool StartOnProducts
    {
        get => Settings.StartPage == StartPage.Products;
        set
        {
            // Only a true assignment acts, as from a checked radio button, and the false sent to
            // the unchecked one is ignored. The partner property is raised so both buttons
            // refresh.
            if (value)
            {
                Settings.StartPage = StartPage.Products;
                OnPropertyChanged(nameof(StartOnLicenses));
            }
        }
    }

    public bool StartOnLicenses
    {
        get => Settings.StartPage == StartPage.Licenses;
        set
        {
            if (value)
            {
                Settings.StartPage = StartPage.Licenses;
                OnPropertyChanged(nameof(StartOnProducts));
            }
        }
    }

    [RelayCommand]
    private void OpenLogs()
    {
        // A missing folder and a folder with no files at its top level both count as no logs. The
        // toast then says why, depending on whether diagnostic logging is on.
        if (!Directory.Exists(fk.LogDirectory) || !Directory.EnumerateFiles(fk.LogDirectory).Any())
        {
            fj.Show(
                "No logs yet",
                Settings.DiagnosticLogging
                    ? "Logs appear here after the launcher records something."
                    : "Turn on diagnostic logging first.",
                ToastKind.Info);
            return;
        }

        // The folder is quoted so that a path with spaces reaches Explorer as one argument.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{fk.LogDirectory}\"")
            {
                UseShellExecute = true
            });
    }

    [RelayCommand]
    private void ManageAccount() => fi.OpenWebsite("/account/settings");

    [RelayCommand]
    private void ManageSecurity() => fi.OpenWebsite("/account/security");

    [RelayCommand]
    private void OpenSupport() => fi.OpenWebsite("/support");

    [RelayCommand]
    private Task SignOutAsync() => fl.SignOutAsync();

    /// <summary>Copying a user-focused identifier for support doesn't leak anything the profile
    /// doesn't already show.</summary>
    [RelayCommand]
    private void CopyUid()
    {
        try
        {
            System.Windows.Clipboard.SetText(Account.Uid.ToString());
            fj.Show("UID copied", kind: ToastKind.Success);
        }
        catch (ExternalException)
        {
            // When another program holds the clipboard, SetText throws; the user is asked to retry
            // and the command does not fail.
            fj.Show("Couldn't copy", "The clipboard is busy. Try again.", ToastKind.Error);
        }
    }
}
