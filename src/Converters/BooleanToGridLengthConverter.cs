/*
 * Sizes a grid row or column from a boolean: true takes six star-units of the shared space, and
 * any other value collapses it to zero.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Esigner.Converters;

public class BooleanToGridLengthConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type? targetType,
        object? parameter,
        CultureInfo? culture)
    {
        // Null or non-boolean values fall through to the zero-size result.
        if (value is bool boolValue && boolValue)
        {
            return new GridLength(6, GridUnitType.Star); // Convert true to 6*
        }
        return new GridLength(0); // Convert false to 0
    }

    public object ConvertBack(
        object? value,
        Type? targetType,
        object? parameter,
        CultureInfo? culture)
    {
        throw new NotImplementedException();
    }
}
