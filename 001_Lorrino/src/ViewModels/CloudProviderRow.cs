using System.Runtime.CompilerServices;
using Lorrino.Services;

namespace Lorrino.ViewModels;

/// Jeden řádek v Cloud providers stránce — provider se stavem "je nastaven $KEY nebo ne".
public sealed class CloudProviderRow : ObservableObject
{
    private bool _configured;

    public CloudProviderRow(string key, string name, string badge, string needs)
    {
        Key = key;
        Name = name;
        Badge = badge;
        Needs = needs;
    }

    public string Key { get; }
    public string Name { get; }
    /// Krátký badge v prefixu řádku (≡, $, ☁, ⛰, ◎, zap, …).
    public string Badge { get; }
    /// Co je k fungování potřeba — zobrazí se, pokud provider není nastaven.
    public string Needs { get; }

    public bool Configured
    {
        get => _configured;
        set
        {
            // NotConfigured and StatusText derive from the same field, so they are raised only
            // when the value actually changed.
            if (Set(ref _configured, value))
            {
                Raise(nameof(NotConfigured));
                Raise(nameof(StatusText));
            }
        }
    }

    public bool NotConfigured => !_configured;

    /// <summary>
    /// Shows the setup requirement in place of a status while unconfigured.
    /// </summary>
    public string StatusText => _configured ? "Nastaveno" : Needs;
}
