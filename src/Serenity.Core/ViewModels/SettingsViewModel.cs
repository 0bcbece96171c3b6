using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Serenity.Properties;
using Serenity.Services;
using Serenity.Utilities;

namespace Serenity.ViewModels;

/// <summary>
/// View model for the application settings.
/// </summary>
public class SettingsViewModel : INotifyPropertyChanged
{
    private readonly ISettingsService settingsService;
    private readonly IDialogService dialogService;
    private readonly ILastFmAuthService lastFmAuthService;
    private readonly IFileAssociationService fileAssociationService;
    private readonly IDiscordService discordService;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Command that signs into Last.fm.
    /// </summary>
    public ICommand SignInCommand { get; }

    /// <summary>
    /// Command that signs out of Last.fm.
    /// </summary>
    public ICommand SignOutCommand { get; }

    /// <summary>
    /// Command that registers audio file extensions.
    /// </summary>
    public ICommand RegisterExtensionsCommand { get; }

    /// <summary>
    /// Gets the configured Last.fm user name.
    /// </summary>
    public string LastFMUser
    {
        get { return settingsService.LastFMUser; }
    }

    /// <summary>
    /// Gets or sets whether deleted songs are removed from the playlist.
    /// </summary>
    public bool DeleteRemovesFromPlaylist
    {
        get { return settingsService.DeleteRemovesFromPlaylist; }
        set
        {
            settingsService.DeleteRemovesFromPlaylist = value;
            settingsService.Save();
        }
    }

    /// <summary>
    /// Gets or sets whether Discord Rich Presence is enabled.
    /// </summary>
    public bool DiscordEnabled
    {
        get { return settingsService.DiscordEnabled; }
        set
        {
            settingsService.DiscordEnabled = value;
            settingsService.Save();
            if (!value)
            {
                discordService.ClearPresence();
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsViewModel"/> class.
    /// </summary>
    /// <param name="settingsService">The settings service facade.</param>
    /// <param name="dialogService">The dialog service facade.</param>
    /// <param name="lastFmAuthService">The Last.fm authentication service.</param>
    /// <param name="fileAssociationService">The file association service.</param>
    /// <param name="discordService">The discord rich presence service.</param>
    public SettingsViewModel(
        ISettingsService settingsService,
        IDialogService dialogService,
        ILastFmAuthService lastFmAuthService,
        IFileAssociationService fileAssociationService,
        IDiscordService discordService)
    {
        this.settingsService = settingsService;
        this.dialogService = dialogService;
        this.lastFmAuthService = lastFmAuthService;
        this.fileAssociationService = fileAssociationService;
        this.discordService = discordService;

        SignInCommand = new RelayCommand(
            SignInLastFm,
            () => string.IsNullOrEmpty(settingsService.LastFMUser));

        SignOutCommand = new RelayCommand(
            SignOutLastFm,
            () => !string.IsNullOrEmpty(settingsService.LastFMUser));

        RegisterExtensionsCommand = new RelayCommand(
            RegisterExtensions,
            () => fileAssociationService.IsSupported);
    }

    /// <summary>
    /// Registers the supported audio extensions.
    /// </summary>
    public async Task RegisterExtensions()
    {
        if (!fileAssociationService.RegisterAudioFiles())
        {
            return;
        }

        await dialogService.ShowMessage(
            Resources.AssociationsRegistered,
            Resources.AppName,
            DialogButtons.Ok,
            DialogIcon.Information);
    }

    /// <summary>
    /// Starts the Last.fm sign-in flow.
    /// </summary>
    public async Task SignInLastFm()
    {
        await lastFmAuthService.BeginSignInAsync();

        DialogResult result = await dialogService.ShowMessage(
            string.Format(Resources.SignInMessage, Environment.NewLine),
            Resources.AppName,
            DialogButtons.OkCancel,
            DialogIcon.Information);

        if (result != DialogResult.Ok)
        {
            return;
        }

        string? sessionName = await lastFmAuthService.CompleteSignInAsync();
        settingsService.LastFMUser = sessionName;
        settingsService.Save();

        RefreshCommands();
    }

    /// <summary>
    /// Signs the user out of Last.fm.
    /// </summary>
    public void SignOutLastFm()
    {
        string username = settingsService.LastFMUser;
        lastFmAuthService.SignOut(username);

        settingsService.LastFMUser = string.Empty;
        settingsService.Save();

        RefreshCommands();
    }

    private void RefreshCommands()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastFMUser)));
        (SignInCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SignOutCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
