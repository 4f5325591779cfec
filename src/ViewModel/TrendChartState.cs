/*
 * Keeps the data for a trend chart of up to ten measurements: one value array per angle reading,
 * matching index labels, and a Y-axis range fitted to the series that are shown. Refresh replaces
 * all arrays from new measurements and then fits the axis. UpdateVisibility refits the axis from
 * the stored arrays alone, so showing or hiding a series needs no new data. Both paths end in
 * UpdateYAxis, the only method that sets the axis bounds.
 */
using System.Collections.Generic;
using System.Linq;

namespace 光泽度Pro.ViewModel;

public sealed class TrendChartState
{
    /// <summary>
    /// Refresh replaces the three value arrays and Labels together, so they share one length and
    /// one index order.
    /// </summary>
    public double[] Values20 { get; private set; } = System.Array.Empty<double>();

    public double[] Values60 { get; private set; } = System.Array.Empty<double>();

    public double[] Values85 { get; private set; } = System.Array.Empty<double>();

    public string[] Labels { get; private set; } = System.Array.Empty<string>();

    public double YAxisMinValue { get; private set; }

    /// <summary>
    /// 0 to 100 is the starting range, and it is restored whenever there is no finite visible value
    /// to fit.
    /// </summary>
    public double YAxisMaxValue { get; private set; } = 100;

    public System.Func<double, string> YLabelFormatter { get; } = value => value.ToString("0.0");

    public void Refresh(
        IEnumerable<MeasurementItem> measurements,
        bool show20,
        bool show60,
        bool show85)
    {
        // Takes the first ten items and reverses them, so the first item of the input becomes the
        // last point on the chart.
        var measurementList = measurements.Take(10).Reverse().ToList();

        Values20 = measurementList.Select(measurement => measurement.Angle20).ToArray();
        Values60 = measurementList.Select(measurement => measurement.Angle60).ToArray();
        Values85 = measurementList.Select(measurement => measurement.Angle85).ToArray();
        // Labels number the points from 1 in display order.
        Labels = measurementList.Select((_, index) => (index + 1).ToString()).ToArray();
        UpdateYAxis(measurementList, show20, show60, show85);
    }

    public void UpdateVisibility(bool show20, bool show60, bool show85)
    {
        UpdateYAxis(BuildRecentMeasurements(), show20, show60, show85);
    }

    /// <summary>
    /// Rebuilds items from the stored arrays so the axis can be refitted without the original
    /// measurements; a shorter array would give 0 for its missing slots.
    /// </summary>
    private IReadOnlyCollection<MeasurementItem> BuildRecentMeasurements()
    {
        var count = new[] { Values20.Length, Values60.Length, Values85.Length }.Max();
        var items = new List<MeasurementItem>(count);

        for (var index = 0; index < count; index++)
        {
            items.Add(new MeasurementItem
            {
                Angle20 = index < Values20.Length ? Values20[index] : 0,
                Angle60 = index < Values60.Length ? Values60[index] : 0,
                Angle85 = index < Values85.Length ? Values85[index] : 0
            });
        }

        return items;
    }

    private void UpdateYAxis(
        IReadOnlyCollection<MeasurementItem> recentMeasurements,
        bool show20,
        bool show60,
        bool show85)
    {
        if (recentMeasurements.Count == 0)
        {
            YAxisMinValue = 0;
            YAxisMaxValue = 100;
            return;
        }

        var visibleValues = new List<double>();

        foreach (var measurement in recentMeasurements)
        {
            if (show20)
            {
                visibleValues.Add(measurement.Angle20);
            }

            if (show60)
            {
                visibleValues.Add(measurement.Angle60);
            }

            if (show85)
            {
                visibleValues.Add(measurement.Angle85);
            }
        }

        // NaN and infinite readings are dropped so they cannot distort the range.
        visibleValues = visibleValues.Where(double.IsFinite).ToList();

        if (visibleValues.Count == 0)
        {
            YAxisMinValue = 0;
            YAxisMaxValue = 100;
            return;
        }

        var min = visibleValues.Min();
        var max = visibleValues.Max();
        var span = max - min;

        // A narrow span gets a fixed window one unit wide around its centre: 42.3 and 42.6 give
        // centre 42.45 and a window of 41.95 to 42.95, which is rounded outward to 41.9 and 43.0.
        if (span < 1)
        {
            var center = (min + max) / 2;
            min = center - 0.5;
            max = center + 0.5;
        }
        else
        {
            // Otherwise each side is padded by 15% of the span: 40 and 50 give padding 1.5 and a
            // range of 38.5 to 51.5.
            var padding = System.Math.Max(span * 0.15, 0.1);
            min -= padding;
            max += padding;
        }

        // Bounds are rounded outward to one decimal place, and the lower bound is clamped so it
        // never goes below 0.
        YAxisMinValue = System.Math.Max(0, System.Math.Floor(min * 10) / 10);
        YAxisMaxValue = System.Math.Ceiling(max * 10) / 10;
    }
}
