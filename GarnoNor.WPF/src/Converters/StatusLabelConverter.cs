/*
 * Two one-way converters that map backend string keys to display values. StatusLabelConverter
 * looks each key up in a fixed table shared by all instances. PaymentBrandLogoConverter turns a
 * provider key into a bundled logo, or into a Visibility, and keeps each decoded image in a
 * per-instance cache so repeated bindings reuse it. ConvertBack does nothing in both.
 */
using System.Globalization;
using System.Windows.Data;

namespace GarnoNor.WPF.Converters;

/// <summary>
/// Turns a backend constant (a snake_case key) into its stable Persian label for display; an unrecognised value is shown unchanged.
/// </summary>
public sealed class StatusLabelConverter : IValueConverter
{
    /// <summary>
    /// Keys match case-insensitively, so "PAID" and "paid" get the same label.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["paid"] = "پرداخت‌شده",
        ["pending"] = "در انتظار پرداخت",
        ["partially_paid"] = "قسط اول پرداخت‌شده",
        ["failed"] = "ناموفق",
        ["redirected"] = "منتظر تأیید درگاه",
        ["initiated"] = "آغازشده",
        ["active"] = "فعال",
        ["completed"] = "تکمیل‌شده",
        ["defaulted"] = "معوق و متوقف",
        ["overdue"] = "سررسید گذشته",
        ["wallet"] = "کیف پول",
        ["zibal"] = "زیبال",
        ["snapppay"] = "اسنپ‌پی",
        ["digipay"] = "دیجی‌پی",
        ["discount"] = "کد تخفیف",
        ["full"] = "خرید کامل",
        ["installment"] = "خرید اقساطی"
    };

    /// <summary>
    /// Values that are not strings skip the lookup and are shown through ToString, so the integer 3
    /// displays as "3". A null value becomes an empty string.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string status && Labels.TryGetValue(status, out var label)
            ? label
            : value?.ToString() ?? string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Maps a payment provider key to its bundled logo, or to a Visibility when the parameter is "Visibility".
/// </summary>
public sealed class PaymentBrandLogoConverter : IValueConverter
{
    /// <summary>
    /// Keyed by logo file name and filled on first request. It lives as long as this converter
    /// instance, so separate instances decode their own copies.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> images = new(StringComparer.OrdinalIgnoreCase);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The key is lowercased before matching, so "DigiPay" finds the digipay logo. Any other
        // key, or a value that is not a string, gives null.
        var file = (value as string)?.ToLowerInvariant() switch
        {
            "snapppay" => "snapppay-logo.png",
            "digipay" => "digipay-logo.png",
            _ => null
        };
        // Visibility mode is checked before the null case, so an unknown provider collapses the
        // element instead of binding a null image.
        if (string.Equals(parameter as string, "Visibility", StringComparison.OrdinalIgnoreCase))
        {
            return file is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }
        if (file is null)
        {
            return null;
        }
        if (images.TryGetValue(file, out var cached))
        {
            return cached;
        }
        // OnLoad reads the whole resource during EndInit. Freeze makes the image immutable, so the
        // cached instance can be shared across bindings.
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.UriSource = new Uri($"pack://application:,,,/Assets/Payments/{file}", UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        images[file] = image;
        return image;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
