using System.Globalization;
using System.Windows.Data;

namespace GarnoNor.WPF.Converters;

public sealed class RemainingTimeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Zero or a non-TimeSpan shows nothing.
        if (value is not TimeSpan span || span == TimeSpan.Zero)
        {
            return string.Empty;
        }

        // Uses whole hours plus the minute component, e.g. 1:35:20 gives 1 hour and 35 minutes;
        // under an hour, whole minutes plus seconds, e.g. 0:04:07 gives 4 minutes and 7 seconds.
        return span.TotalHours >= 1
            ? $"حدود {(int)span.TotalHours} ساعت و {span.Minutes} دقیقه"
            : span.TotalMinutes >= 1
                ? $"حدود {(int)span.TotalMinutes} دقیقه و {span.Seconds} ثانیه"
                : $"حدود {Math.Max(1, span.Seconds)} ثانیه";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Converts a colour string such as a hex value into a brush; an invalid value falls back to the
/// colour given as parameter, or to a transparent brush.
/// </summary>
public sealed class HexColorBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            var converter = new System.Windows.Media.BrushConverter();
            return converter.ConvertFromInvariantString(value?.ToString() ?? string.Empty) as System.Windows.Media.Brush
                   ?? System.Windows.Media.Brushes.Transparent;
        }
        catch
        {
            // The fallback parameter is parsed the same way; an invalid fallback throws from
            // inside this catch.
            return (parameter as string) is { } fallback
                ? new System.Windows.Media.BrushConverter().ConvertFromInvariantString(fallback) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent
                : System.Windows.Media.Brushes.Transparent;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Inverts a boolean for binding (e.g. hide a button while a command is in flight).
/// </summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only an actual false counts as false; null or a non-boolean makes the result false or
        // Collapsed.
        var isFalse = value is false;
        return targetType == typeof(System.Windows.Visibility)
            ? isFalse ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed
            : isFalse;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is false;
}
