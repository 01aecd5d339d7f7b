/*
 * Two one-way converters for XAML bindings that turn a value into a Visibility; neither supports
 * converting back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ColdPulse.App;

/// <summary>Visible only when the value is the "default" tag.</summary>
public sealed class DefaultTagVisConverter : IValueConverter
{
    /// <summary>
    /// The match ignores case, and a null or non-string value yields Collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.Equals(value as string, "default", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class InverseBoolToVisConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed false shows the element; true, null or any non-bool value collapses it.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is false ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
