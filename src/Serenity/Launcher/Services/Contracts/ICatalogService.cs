using Serenity.Launcher.Models;

namespace Serenity.Launcher.Services.Contracts;

/// <summary>The products the signed-in user can see.</summary>
public interface ICatalogService
{
    Task<IReadOnlyList<Product>> GetProductsAsync(CancellationToken ct = default);
}
