using System.Globalization;
using Avalonia.Data.Converters;

namespace Lorrino.Views;

/// <summary>True when the bound value's text equals the converter parameter.</summary>
public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString());

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>True when the bound value's text starts with the converter parameter.</summary>
public sealed class StartsWithConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        parameter?.ToString() is { } prefix && value?.ToString()?.StartsWith(prefix, StringComparison.Ordinal) == true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
