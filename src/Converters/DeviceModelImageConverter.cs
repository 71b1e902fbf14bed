/*
 * Maps a DeviceModel binding value to a bundled device image, giving null for non-model values and
 * unlisted models. Each image is read from the app assets at most once and cached in static
 * fields, so every use of the converter shares the same two bitmaps. A missing asset is cached as
 * null. ConvertBack is not supported.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SelsaRa.App.Models;

namespace SelsaRa.App.Converters;

/// <summary>The device image on the connect screen, by model.</summary>
public class DeviceModelImageConverter : IValueConverter
{
    public static readonly DeviceModelImageConverter Instance = new();

    private static Bitmap? x360;
    private static Bitmap? x48;
    private static bool x360Loaded;
    private static bool x48Loaded;

    public object? Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        return value is DeviceModel model
            ? model switch
            {
                DeviceModel.X360 => Load("device_x360.png", ref x360, ref x360Loaded),
                DeviceModel.X48 => Load("device_x48.png", ref x48, ref x48Loaded),
                _ => null,
            }
            : null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture) => throw new NotSupportedException();

    private static Bitmap? Load(string fileName, ref Bitmap? cache, ref bool loaded)
    {
        if (loaded) return cache;
        // Set before the existence check so a missing asset is not looked up again, and later
        // calls return the null cache.
        loaded = true;
        Uri uri = new($"avares://SelsaRa.App/assets/{fileName}");
        if (AssetLoader.Exists(uri))
        {
            using Stream stream = AssetLoader.Open(uri);
            cache = new Bitmap(stream);
        }
        return cache;
    }
}
