/*
 * Builds the products page from two fetches, the catalog and the user's licenses. Each product is
 * paired with the license Entitlements.BestFor picks for its slug, which may be none. Loading
 * starts as the page is built and can be rerun through LoadCommand. When a first load fails, an
 * error shows in place of the cards; when a later load fails, the cards stay and a toast is
 * raised.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>
/// The products page: a card for each product in the catalog with the user's license state for it.
/// A card opens the product's page.
/// </summary>
public sealed partial class ProductsViewModel : ObservableObject
{
    private readonly ICatalogService _catalog;
    private readonly ILicenseService _licenses;
    private readonly IToastService _toasts;
    private readonly TimeProvider _time;
    private readonly INavigator _nav;

    public ProductsViewModel(
        ICatalogService catalog,
        ILicenseService licenses,
        IToastService toasts,
        TimeProvider time,
        INavigator nav)
    {
        _catalog = catalog;
        _licenses = licenses;
        _toasts = toasts;
        _time = time;
        _nav = nav;

        // Starts the first load without awaiting it, so the constructor returns while the fetch
        // runs.
        LoadCommand.ExecuteAsync(null);
    }

    public ObservableCollection<ProductCardViewModel> Cards { get; } = new();

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? loadError;
    public bool IsEmpty => !IsLoading && LoadError is null && Cards.Count == 0;

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct)
    {
        // The spinner shows only while there are no cards yet; a refresh keeps the old cards
        // visible.
        IsLoading = Cards.Count == 0;
        LoadError = null;
        try
        {
            var products = await _catalog.GetProductsAsync(ct);
            var licenses = await _licenses.GetLicensesAsync(ct);
            var now = _time.GetUtcNow();

            // Cleared only after both fetches succeed, so a failure leaves the previous cards in
            // place.
            Cards.Clear();
            foreach (var product in products)
            {
                var license = Entitlements.BestFor(product.Slug, licenses);
                Cards.Add(new ProductCardViewModel(product, license, now));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var message = Errors.For(ex, "We couldn't load the products. Check your connection and try again.");
            // Cards already on screen stay; the failed refresh is only reported.
            if (Cards.Count == 0)
                LoadError = message;
            else
                _toasts.Show("Couldn't refresh products", message, ToastKind.Error);
        }
        finally
        {
            IsLoading = false;
            // IsEmpty is computed, so its change is raised by hand once loading ends, after a
            // cancellation too.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private void Open(ProductCardViewModel card) => _nav.OpenProduct(card.Product);
}
