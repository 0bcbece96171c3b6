/*
 * Fetches the signed-in user's products through the shared AuthServerApi and maps each entry of
 * the response's "products" array with Map.Product.
 */
using System.Text.Json;

using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.Services.AuthServer;

/// <summary>GET /v1/me/products: the catalog the signed-in user sees.</summary>
public sealed class AuthServerCatalogService : ICatalogService
{
    private readonly AuthServerApi _api;

    public AuthServerCatalogService(AuthServerApi api) => _api = api;

    public async Task<IReadOnlyList<Product>> GetProductsAsync(CancellationToken ct = default)
    {
        using var doc = await _api.GetAsync("v1/me/products", ct).ConfigureAwait(false);
        // A response without a "products" array throws instead of yielding an empty list.
        return doc.RootElement.GetProperty("products").EnumerateArray().Select(Map.Product).ToList();
    }
}
