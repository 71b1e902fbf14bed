using System;
using System.Globalization;
using Avalonia.Data.Converters;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Converters;

/// <summary>
/// Shows the converter parameter through <see cref="Wording.Apply"/>. Bound to
/// MainWindowViewModel.WordingRevision, so the label is written again whenever the wording flips.
/// </summary>
public class WordingConverter : IValueConverter
{
    public static readonly WordingConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Wording.Apply(parameter as string ?? string.Empty);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
