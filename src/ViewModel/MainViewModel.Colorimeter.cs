/*
 * Holds the colorimeter history presets as two static tables that pair up by preset id: an ordered
 * list of ids with their display labels, and a map from id to the column keys that id selects.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Services;
using 光泽度Pro.ViewModel.Common;

namespace 光泽度Pro.ViewModel;

public partial class MainViewModel
{
    /// <summary>
    /// Six presets appear in this order; the first five share ids with the column map, while
    /// "custom" has no entry there.
    /// </summary>
    private static readonly MeasurementHistoryColumnPreset[] ColorimeterCommonHistoryPresets =
    {
        new("overview", "综合视图"),
        new("quality", "质检视图"),
        new("research", "研发视图"),
        new("report", "客户报告"),
        new("all", "全部字段"),
        new("custom", "自定义")
    };

    /// <summary>
    /// Id lookups ignore case, so "Quality" finds the "quality" columns. "all" maps to an empty
    /// array rather than to a list of keys.
    /// </summary>
    private static readonly Dictionary<string, string[]> ColorimeterCommonHistoryPresetColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["overview"] = new[] { "timestamp", "type", "name", "hex", "l", "a", "b", "deltaE00", "status" },
        ["quality"] = new[] { "timestamp", "name", "deltaL", "deltaA", "deltaB", "deltaE00", "formula", "status", "retest" },
        ["research"] = new[] { "timestamp", "name", "illuminant", "observer", "x", "y", "z", "l", "a", "b", "c", "h", "hex", "rgbR", "rgbG", "rgbB", "spectrum_1", "spectrum_2", "spectrum_3", "spectrum_4", "spectrum_5", "spectrum_6", "spectrum_7", "spectrum_8" },
        ["report"] = new[] { "timestamp", "name", "hex", "l", "a", "b", "deltaE00", "status" },
        ["all"] = Array.Empty<string>()
    };
}
