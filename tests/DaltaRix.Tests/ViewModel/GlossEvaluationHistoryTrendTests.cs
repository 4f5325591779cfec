/*
 * Each test builds MeasurementItem values through Item, drives one helper directly and asserts the
 * state it leaves.
 */
using 光泽度Pro.ViewModel;

namespace 光泽度Pro.Tests.ViewModel;

/// <summary>
/// MainViewModel 所依托、不触及 WPF 的部分：按标准品 ± 容差判定、历史搜索与分页、趋势图最近十点与纵轴。
/// </summary>
public class GlossEvaluationHistoryTrendTests
{
    private static MeasurementItem Item(double a20, double a60, double a85, string name = "", string type = "sample")
        => new() { Angle20 = a20, Angle60 = a60, Angle85 = a85, Name = name, Type = type };

    [Fact]
    public void Status_per_angle_against_standard_and_tolerance_and_overall()
    {
        var standard = Item(10, 93.5, 100);
        standard.Tolerance20 = 2;
        standard.Tolerance60 = 1.5;

        var sample = Item(12.1, 92.0, 0);
        // 20°: |12.1 − 10| = 2.1 > 2, so fail; 60°: |92.0 − 93.5| = 1.5 is within 1.5, so the
        // limit counts as pass; 85° is not evaluated and stays empty; one fail makes the overall
        // status fail.
        MeasurementEvaluator.ApplyStatus(sample, standard, evaluate20: true, evaluate60: true, evaluate85: false);
        Assert.Equal(("fail", "pass", "", "fail"), (sample.Status20, sample.Status60, sample.Status85, sample.Status));

        var onlyAt60 = Item(50, 95.0, 0);
        // Only 60° is evaluated (95.0 − 93.5 = 1.5, pass), so the far-off 20° value leaves
        // Status20 empty and cannot fail the item.
        MeasurementEvaluator.ApplyStatus(onlyAt60, standard, evaluate20: false, evaluate60: true, evaluate85: false);
        Assert.Equal(("", "pass", "pass"), (onlyAt60.Status20, onlyAt60.Status60, onlyAt60.Status));
    }

    [Fact]
    public void History_search_and_paging()
    {
        // 250 items in which every 50th is a standard named STD_, giving five standards.
        var source = Enumerable.Range(1, 250)
            .Select(index => Item(0, index, 0, index % 50 == 0 ? $"STD_{index}" : $"SMP_{index}", index % 50 == 0 ? "standard" : "sample"))
            .ToList();
        var view = new HistoryViewState();

        view.Refresh(source);
        // 100 per page: 250 items make 3 pages, and the first page cannot go back.
        Assert.Equal((3, 1, 100), (view.TotalPages, view.CurrentPage, view.PagedMeasurements.Count));
        Assert.False(view.CanGoPreviousPage);

        view.GoToLastPage();
        // Refresh keeps the page chosen before it; the last page holds items 201 to 250 in source
        // order.
        view.Refresh(source);
        Assert.Equal((3, 50), (view.CurrentPage, view.PagedMeasurements.Count));
        Assert.Equal("SMP_201", view.PagedMeasurements[0].Name);
        Assert.False(view.CanGoNextPage);

        // Surrounding spaces are ignored and case does not matter, so " std " matches the five
        // STD_ names.
        view.SearchText = " std ";
        view.Refresh(source);
        Assert.Equal((1, 1, 5), (view.TotalPages, view.CurrentPage, view.TotalItems));
        Assert.All(view.PagedMeasurements, item => Assert.Equal("standard", item.Type));

        view.SearchText = "none";
        // With no match there are zero pages and an empty page list.
        view.Refresh(source, resetToFirstPage: true);
        Assert.Equal((0, 0), (view.TotalPages, view.PagedMeasurements.Count));
    }

    [Fact]
    public void Trend_takes_the_last_ten_in_time_order_and_pads_the_axis()
    {
        // Measurements 最新在前
        var newestFirst = Enumerable.Range(1, 12).Reverse().Select(index => Item(index, 89 + index * 0.9, 0)).ToList();
        var trend = new TrendChartState();

        // The list runs 12 down to 1; the trend keeps the ten newest (12 to 3) and shows them
        // oldest first.
        trend.Refresh(newestFirst, show20: false, show60: true, show85: false);

        Assert.Equal(10, trend.Values60.Length);
        Assert.Equal(89 + 3 * 0.9, trend.Values60[0], 6);
        Assert.Equal(89 + 12 * 0.9, trend.Values60[^1], 6);
        Assert.Equal("10", trend.Labels[^1]);
        // The 60° values span 91.7 to 99.8, and the axis pads them to 90.4 and 101.1.
        Assert.Equal((90.4, 101.1), (trend.YAxisMinValue, trend.YAxisMaxValue));

        trend.UpdateVisibility(show20: true, show60: false, show85: false);
        // UpdateVisibility rescales without Refresh: the 20° values 3 to 12 give an axis of 1.6 to
        // 13.4.
        Assert.Equal((1.6, 13.4), (trend.YAxisMinValue, trend.YAxisMaxValue));

        trend.Refresh(new[] { Item(0, 50.2, 0) }, show20: false, show60: true, show85: false);
        // A single point still gets a span, 0.5 on either side of 50.2.
        Assert.Equal((49.7, 50.7), (trend.YAxisMinValue, trend.YAxisMaxValue));
    }
}
