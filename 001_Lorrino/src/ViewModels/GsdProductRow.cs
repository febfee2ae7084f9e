/*
 * Wraps one GSD product for a selectable list. It exposes the product's name and description, plus
 * a status text whose setter notifies bindings. Install hands the product to the caller's callback
 * and is enabled only for released products. Documentation opens the product's documentation link.
 */
using System;
using System.Windows.Input;
using Lorrino.Services;
using Lorrino.Services.Platform;

namespace Lorrino.ViewModels;

/// <summary>
/// One selectable product row for GSD install (released products or
/// `ComingSoon` stubs).
/// </summary>
public sealed class GsdProductRow : ObservableObject
{
    private string _status;

    public GsdProductRow(GsdProduct product, Action<GsdProduct> install)
    {
        Product = product;
        // The starting text depends only on ComingSoon; assigning Status later replaces it.
        _status = product.ComingSoon ? "Připravuje OpenGSD — zatím bez instalace" : "Dostupnost zatím neověřena";
        Install = new RelayCommand(
            () => install(product),
            () => Released
        );
        Documentation = new RelayCommand(
            () => ShellIntegration.OpenUrl(product.Documentation)
        );
    }

    public GsdProduct Product { get; }

    public string Name => Product.Name;
    public string Description => Product.Description;
    public bool Released => !Product.ComingSoon;

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public ICommand Install { get; }
    public ICommand Documentation { get; }
}
