/*
 * An empty sealed class that declares no fields, properties or methods.
 */
namespace Serenity.Launcher.ViewModels;

public sealed class StartupViewModel
{
}
