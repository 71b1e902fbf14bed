using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace SelsaRa.App.Views;

/// <summary>
/// The picture shown beside a script in the script list. No such image asset exists, so every
/// script gets the blank placeholder (no image).
/// </summary>
public class RadioImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
