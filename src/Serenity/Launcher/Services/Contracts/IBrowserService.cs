namespace Serenity.Launcher.Services.Contracts;

/// <summary>Opens a page of the account server's website.</summary>
public interface IBrowserService
{
    void OpenWebsite(string path);
}
