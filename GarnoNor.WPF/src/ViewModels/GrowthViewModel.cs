/*
 * Defines small immutable data holders: a period choice pairing a key with a display title, a
 * chart point with seconds, percent and label, and an axis label placed by X and Y.
 */
namespace GarnoNor.WPF.ViewModels;

public sealed class GrowthPeriodOption
{
    public GrowthPeriodOption(string key, string title)
    {
        Key = key;
        Title = title;
    }

    public string Key { get; }
    public string Title { get; }
}

public sealed class GrowthChartPoint
{
    public int Seconds { get; init; }
    public double Percent { get; init; }
    public string Label { get; init; } = string.Empty;
}

public sealed class GrowthAxisLabel
{
    public double X { get; init; }
    public double Y { get; init; }
    public string Label { get; init; } = string.Empty;
}
