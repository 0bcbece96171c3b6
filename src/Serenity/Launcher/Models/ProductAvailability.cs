namespace Serenity.Launcher.Models;

/// <summary>Whether a product can be launched right now, whoever holds a license.</summary>
public enum ProductAvailability
{
    Available,
    Updating,
    Maintenance,
    Discontinued,
    Unavailable,
}
