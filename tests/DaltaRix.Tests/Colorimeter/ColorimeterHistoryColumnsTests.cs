/*
 * Builds the common history panel from the colorimeter field schema and changes which columns are
 * visible. It then copies the settings into a ColorimeterHistoryViewModel and loads that model's
 * snapshot into a new panel. The test checks that the visible set, spectrum columns included, is
 * unchanged after the round trip.
 */
using 光泽度Pro.Core.Products;
using 光泽度Pro.ViewModel;
using 光泽度Pro.ViewModel.Common;

namespace 光泽度Pro.Tests.Colorimeter;

public class ColorimeterHistoryColumnsTests
{
    // 色差仪激活时的通用记录面板：列取自色差仪字段表（ProductModels），有列预设
    private static MeasurementHistoryViewModel CommonHistory()
    {
        var history = new MeasurementHistoryViewModel();
        history.SetSchema(ProductRegistry.Get(ProductKind.Colorimeter).FieldSchema);
        history.ConfigureColumnPresets(new[] { new MeasurementHistoryColumnPreset("custom", "自定义") }, new Dictionary<string, string[]>());
        return history;
    }

    /// <summary>
    /// Sorting the keys makes the comparison ignore column order and depend only on which columns
    /// are visible.
    /// </summary>
    private static string[] VisibleKeys(MeasurementHistoryViewModel history)
        => history.VisibleColumns.Select(column => column.Key).OrderBy(key => key).ToArray();

    [Fact]
    public void Hidden_and_shown_columns_survive_the_saved_settings_round_trip_spectrum_included()
    {
        var common = CommonHistory();
        // Two spectrum columns are turned on and "l" is turned off, so the round trip must carry
        // changes in both directions.
        common.Columns.Single(column => column.Key == "spectrum_3").IsVisible = true;
        common.Columns.Single(column => column.Key == "spectrum_8").IsVisible = true;
        common.Columns.Single(column => column.Key == "l").IsVisible = false;

        // 通用面板的改动复制到色差记录视图模型，其快照存入项目状态，再载回通用面板
        var colorimeter = new ColorimeterHistoryViewModel();
        colorimeter.ApplyColumnSettings(common.CreateColumnSettingsSnapshot(), common.SelectedColumnPresetKey);
        var reloaded = CommonHistory();
        reloaded.ApplyColumnSettings(colorimeter.CreateColumnSettingsSnapshot(), colorimeter.SelectedColumnPresetKey);

        // A fresh panel starts from schema defaults, so an equal visible set here can only come
        // from the applied snapshot.
        Assert.Equal(VisibleKeys(common), VisibleKeys(reloaded));
        Assert.Contains("spectrum_3", VisibleKeys(reloaded));
        Assert.DoesNotContain("l", VisibleKeys(reloaded));
    }
}
