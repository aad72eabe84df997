using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using GarnoNor.Infrastructure.Media;

namespace GarnoNor.WPF.Converters;

/// <summary>
/// Resolves a relative media path against the cached media store and loads it as a frozen BitmapImage
/// for a WPF Image control; an unresolvable or unreadable image yields null.
/// </summary>
public sealed class CachedImageSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The converter parameter selects the cache purpose, with "images" when none is given.
        var purpose = parameter as string ?? "images";
        var uri = AssetCacheService.ResolveForDisplay(value as string, purpose);
        if (uri is null)
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // OnLoad reads the whole file during EndInit, so load errors surface in this try and
            // the file is not held open afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            // Freezing lets the image be used from threads other than the one that created it.
            image.Freeze();
            return image;
        }
        catch
        {
            // Any load failure shows no image rather than breaking the binding.
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
