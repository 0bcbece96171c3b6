using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;

namespace Serenity.Launcher.Services.Contracts;

/// <summary>Moves the signed-in shell between its pages.</summary>
public interface INavigator
{
    void OpenProduct(Product product);

    void ShowSection(Section section);

    void Back();

    Task SignOutAsync();
}
