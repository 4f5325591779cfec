/*
 * Backs a colorimeter measurement history table whose columns can be shown, ordered and sized by
 * named presets, by saved settings or by direct edits. Presets and saved settings are applied
 * under a guard flag, so the per-column change handler ignores them. Any other edit to a column's
 * visibility, order or width switches the preset to custom and raises both layout events.
 * CreateColumnSettingsSnapshot and ApplyColumnSettings form the save and restore pair, and the
 * measurement collection is watched to keep the selection and empty-state flag current.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace 光泽度Pro.ViewModel;

public sealed class ColorimeterHistoryViewModel : ObservableObject
{
    private const string DefaultPresetKey = "overview";
    private const string CustomPresetKey = "custom";
    private ColorimeterMeasurementItem? _selectedMeasurement;
    private System.Collections.ObjectModel.ObservableCollection<ColorimeterMeasurementItem> _colorimeterMeasurements = new();
    /// <summary>
    /// Set while presets or saved settings write to columns, so ColumnOption_PropertyChanged does
    /// not treat those writes as edits and switch to the custom preset.
    /// </summary>
    private bool _isApplyingColumnSettings;
    /// <summary>
    /// Holds a key that has already passed through NormalizePresetKey, so it is a PresetColumns key
    /// or custom in some casing.
    /// </summary>
    private string _selectedColumnPresetKey = DefaultPresetKey;

    public ObservableCollection<ColorimeterHistoryColumnPreset> ColumnPresets { get; } = new();
    public ObservableCollection<ColorimeterHistoryColumnOption> ColumnOptions { get; } = new();

    /// <summary>
    /// ColumnLayoutChanged fires on every layout change. ColumnSettingsChanged fires only after a
    /// preset chosen through SelectedColumnPresetKey or a direct column edit, not after restoring
    /// settings or after the constructor's initial preset.
    /// </summary>
    public event EventHandler? ColumnLayoutChanged;
    public event EventHandler? ColumnSettingsChanged;

    public ColorimeterHistoryViewModel()
    {
        ColumnPresets.Add(new ColorimeterHistoryColumnPreset(DefaultPresetKey, "综合视图"));
        ColumnPresets.Add(new ColorimeterHistoryColumnPreset("quality", "质检视图"));
        ColumnPresets.Add(new ColorimeterHistoryColumnPreset("research", "研发视图"));
        ColumnPresets.Add(new ColorimeterHistoryColumnPreset("report", "客户报告"));
        ColumnPresets.Add(new ColorimeterHistoryColumnPreset("all", "全部字段"));
        // Custom is offered for selection but has no entry in PresetColumns; it only marks a
        // layout edited by hand.
        ColumnPresets.Add(new ColorimeterHistoryColumnPreset(CustomPresetKey, "自定义"));

        // Each column's default display order is its insertion position times ten, so timestamp
        // gets 0, type 10 and retest 40.
        AddColumn("timestamp", "时间", nameof(ColorimeterMeasurementItem.Timestamp), "基础信息", 145, "meta");
        AddColumn("type", "类型", nameof(ColorimeterMeasurementItem.TypeText), "基础信息", 74, "meta");
        AddColumn("name", "名称", nameof(ColorimeterMeasurementItem.Name), "基础信息", 150, "name");
        AddColumn("status", "状态", nameof(ColorimeterMeasurementItem.Status), "基础信息", 92, "text");
        AddColumn("retest", "重测", nameof(ColorimeterMeasurementItem.RetestText), "基础信息", 82, "text");
        AddColumn("illuminant", "光源", nameof(ColorimeterMeasurementItem.Illuminant), "测试条件", 78, "text");
        AddColumn("observer", "观察者", nameof(ColorimeterMeasurementItem.Observer), "测试条件", 78, "text");
        AddColumn("formula", "公式", nameof(ColorimeterMeasurementItem.Formula), "测试条件", 84, "text");
        AddColumn("hex", "色块/HEX", nameof(ColorimeterMeasurementItem.Hex), "颜色预览", 106, "color");
        AddColumn("rgbR", "R", nameof(ColorimeterMeasurementItem.RgbR), "颜色预览", 56, "number");
        AddColumn("rgbG", "G", nameof(ColorimeterMeasurementItem.RgbG), "颜色预览", 56, "number");
        AddColumn("rgbB", "B", nameof(ColorimeterMeasurementItem.RgbB), "颜色预览", 56, "number");
        AddColumn("x", "X", nameof(ColorimeterMeasurementItem.X), "XYZ", 72, "number", "{0:F3}");
        AddColumn("y", "Y", nameof(ColorimeterMeasurementItem.Y), "XYZ", 72, "number", "{0:F3}");
        AddColumn("z", "Z", nameof(ColorimeterMeasurementItem.Z), "XYZ", 72, "number", "{0:F3}");
        AddColumn("l", "L*", nameof(ColorimeterMeasurementItem.L), "Lab", 70, "number", "{0:F2}");
        AddColumn("a", "a*", nameof(ColorimeterMeasurementItem.A), "Lab", 70, "number", "{0:F2}");
        AddColumn("b", "b*", nameof(ColorimeterMeasurementItem.B), "Lab", 70, "number", "{0:F2}");
        AddColumn("c", "C*", nameof(ColorimeterMeasurementItem.C), "LCH", 70, "number", "{0:F2}");
        AddColumn("h", "h", nameof(ColorimeterMeasurementItem.H), "LCH", 70, "number", "{0:F2}");
        AddColumn("deltaL", "ΔL", nameof(ColorimeterMeasurementItem.DeltaL), "色差", 70, "number", "{0:F2}");
        AddColumn("deltaA", "Δa", nameof(ColorimeterMeasurementItem.DeltaA), "色差", 70, "number", "{0:F2}");
        AddColumn("deltaB", "Δb", nameof(ColorimeterMeasurementItem.DeltaB), "色差", 70, "number", "{0:F2}");
        AddColumn("deltaE76", "ΔE76", nameof(ColorimeterMeasurementItem.DeltaE76), "色差", 82, "number", "{0:F3}");
        AddColumn("deltaE00", "ΔE00", nameof(ColorimeterMeasurementItem.DeltaE00), "色差", 82, "number", "{0:F3}");
        AddColumn("deltaECmc", "ΔECMC", nameof(ColorimeterMeasurementItem.DeltaECmc), "色差", 88, "number", "{0:F3}");
        AddColumn("deltaE94", "ΔE94", nameof(ColorimeterMeasurementItem.DeltaE94), "色差", 82, "number", "{0:F3}");
        // Adds eight spectrum columns after the 27 fixed ones, with default orders 270 through
        // 340; their binding paths Spectrum1 to Spectrum8 are built from the index rather than
        // with nameof.
        for (var index = 1; index <= 8; index++)
        {
            AddColumn($"spectrum_{index}", $"AS7341-{index}", $"Spectrum{index}", "光谱", 88, "number", "{0:F3}");
        }
        // Starts on the overview preset without raising ColumnSettingsChanged.
        ApplyColumnPreset(DefaultPresetKey, notifySettingsChanged: false);
    }

    /// <summary>
    /// Rebuilt on each read as the visible columns sorted by DisplayOrder;
    /// NotifyColumnLayoutChanged raises its change notification.
    /// </summary>
    public IReadOnlyList<ColorimeterHistoryColumnOption> VisibleColumns =>
        ColumnOptions.Where(item => item.IsVisible).OrderBy(item => item.DisplayOrder).ToList();

    public ObservableCollection<ColorimeterMeasurementItem> ColorimeterMeasurements
    {
        get => _colorimeterMeasurements;
        private set
        {
            if (ReferenceEquals(_colorimeterMeasurements, value))
            {
                return;
            }

            // Moves the CollectionChanged handler from the old collection to the new one, so edits
            // to a replaced collection no longer affect the selection or
            // HasColorimeterMeasurements.
            _colorimeterMeasurements.CollectionChanged -= ColorimeterMeasurements_CollectionChanged;
            _colorimeterMeasurements = value;
            _colorimeterMeasurements.CollectionChanged += ColorimeterMeasurements_CollectionChanged;
            OnPropertyChanged(nameof(ColorimeterMeasurements));
            OnPropertyChanged(nameof(HasColorimeterMeasurements));
        }
    }

    public bool HasColorimeterMeasurements => ColorimeterMeasurements.Count > 0;

    public ColorimeterMeasurementItem? SelectedMeasurement
    {
        get => _selectedMeasurement;
        set
        {
            if (SetProperty(ref _selectedMeasurement, value))
            {
                OnPropertyChanged(nameof(CanRetestSelectedMeasurement));
            }
        }
    }

    public bool CanRetestSelectedMeasurement => SelectedMeasurement is not null;

    public string SelectedColumnPresetKey
    {
        get => _selectedColumnPresetKey;
        set
        {
            // Unknown or blank keys become overview before the comparison; setting the current key
            // again returns early and does not reapply its preset.
            var normalized = NormalizePresetKey(value);
            if (!SetProperty(ref _selectedColumnPresetKey, normalized))
            {
                return;
            }

            // Choosing custom keeps the current column layout; any other key resets visibility,
            // order and width to that preset and raises ColumnSettingsChanged.
            if (!string.Equals(normalized, CustomPresetKey, StringComparison.OrdinalIgnoreCase))
            {
                ApplyColumnPreset(normalized, notifySettingsChanged: true);
            }
        }
    }

    public void Update(ObservableCollection<ColorimeterMeasurementItem> colorimeterMeasurements)
    {
        ColorimeterMeasurements = colorimeterMeasurements;
    }

    public void ApplyColumnSettings(IEnumerable<Core.Qc.HistoryColumnPreferenceData>? settings, string? presetKey)
    {
        var columns = settings?.Where(item => !string.IsNullOrWhiteSpace(item.Key)).ToList() ?? new List<Core.Qc.HistoryColumnPreferenceData>();
        var normalized = NormalizePresetKey(presetKey);
        // With no usable entries, the default layout of the saved preset is applied instead.
        // Custom falls back to overview because it has no PresetColumns entry to rebuild from.
        if (columns.Count == 0)
        {
            SetPresetSilently(normalized == CustomPresetKey ? DefaultPresetKey : normalized);
            ApplyColumnPreset(_selectedColumnPresetKey, notifySettingsChanged: false);
            return;
        }

        _isApplyingColumnSettings = true;
        try
        {
            // Groups keys case-insensitively and keeps the first entry for each, so duplicate
            // saved keys do not make ToDictionary throw.
            var byKey = columns
                .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(item => item.Key, item => item.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var column in ColumnOptions)
            {
                if (byKey.TryGetValue(column.Key, out var saved))
                {
                    column.IsVisible = saved.IsVisible;
                    column.DisplayOrder = saved.DisplayOrder;
                    // A saved width of zero or less keeps the column's current width.
                    if (saved.Width > 0)
                    {
                        column.Width = saved.Width;
                    }
                }
                else
                {
                    // Columns with no saved entry are hidden and get their default order and
                    // width.
                    column.IsVisible = false;
                    column.DisplayOrder = column.DefaultDisplayOrder;
                    column.Width = column.DefaultWidth;
                }
            }

            // The saved preset key is restored even when the restored columns no longer match that
            // preset.
            SetPresetSilently(normalized);
        }
        finally
        {
            _isApplyingColumnSettings = false;
        }

        NotifyColumnLayoutChanged(false);
    }

    /// <summary>
    /// Lists every column, hidden ones included, sorted by DisplayOrder; ApplyColumnSettings reads
    /// this list back and matches it by key.
    /// </summary>
    public List<Core.Qc.HistoryColumnPreferenceData> CreateColumnSettingsSnapshot()
    {
        return ColumnOptions
            .OrderBy(item => item.DisplayOrder)
            .Select(item => new Core.Qc.HistoryColumnPreferenceData
            {
                Key = item.Key,
                IsVisible = item.IsVisible,
                DisplayOrder = item.DisplayOrder,
                Width = item.Width
            })
            .ToList();
    }

    /// <summary>
    /// A direct edit switches the key to custom, so this reapplies the overview layout unless
    /// overview is already selected, in which case the setter returns without a change.
    /// </summary>
    public void ResetToDefaultColumns()
    {
        SelectedColumnPresetKey = DefaultPresetKey;
    }

    public void ShowAllColumns()
    {
        SelectedColumnPresetKey = "all";
    }

    private void AddColumn(string key, string header, string bindingPath, string group, double width, string displayKind, string stringFormat = "")
    {
        // The handler is attached here so that any later change to this column's visibility, order
        // or width is seen.
        var column = new ColorimeterHistoryColumnOption(key, header, bindingPath, group, width, ColumnOptions.Count * 10, displayKind, stringFormat);
        column.PropertyChanged += ColumnOption_PropertyChanged;
        ColumnOptions.Add(column);
    }

    private void ApplyColumnPreset(string presetKey, bool notifySettingsChanged)
    {
        var normalized = NormalizePresetKey(presetKey);
        // A key with no entry, such as custom, falls back to the overview columns and the overview
        // key.
        if (!PresetColumns.TryGetValue(normalized, out var keys))
        {
            normalized = DefaultPresetKey;
            keys = PresetColumns[DefaultPresetKey];
        }

        // The all preset's array is empty, so its set is built from every column key instead.
        var selected = normalized == "all"
            ? ColumnOptions.Select(item => item.Key).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

        _isApplyingColumnSettings = true;
        try
        {
            foreach (var column in ColumnOptions)
            {
                column.IsVisible = selected.Contains(column.Key);
                column.DisplayOrder = column.DefaultDisplayOrder;
                column.Width = column.DefaultWidth;
            }

            // Records the preset key without going through the SelectedColumnPresetKey setter,
            // which would apply the preset again.
            SetPresetSilently(normalized);
        }
        finally
        {
            _isApplyingColumnSettings = false;
        }

        NotifyColumnLayoutChanged(notifySettingsChanged);
    }

    private void ColumnOption_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores writes made while a preset or saved settings are applied, and any property other
        // than visibility, order and width.
        if (_isApplyingColumnSettings || e.PropertyName is not (nameof(ColorimeterHistoryColumnOption.IsVisible) or nameof(ColorimeterHistoryColumnOption.DisplayOrder) or nameof(ColorimeterHistoryColumnOption.Width)))
        {
            return;
        }

        // A direct edit turns the layout into custom and raises both ColumnLayoutChanged and
        // ColumnSettingsChanged.
        SetPresetSilently(CustomPresetKey);
        NotifyColumnLayoutChanged(true);
    }

    /// <summary>
    /// Column keys shown by each preset, matched case-insensitively. The empty array for all is
    /// replaced by every column in ApplyColumnPreset, and custom has no entry.
    /// </summary>
    private static readonly Dictionary<string, string[]> PresetColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["overview"] = new[] { "timestamp", "type", "name", "hex", "l", "a", "b", "deltaE00", "status" },
        ["quality"] = new[] { "timestamp", "name", "deltaL", "deltaA", "deltaB", "deltaE00", "formula", "status", "retest" },
        ["research"] = new[] { "timestamp", "name", "illuminant", "observer", "x", "y", "z", "l", "a", "b", "c", "h", "hex", "rgbR", "rgbG", "rgbB", "spectrum_1", "spectrum_2", "spectrum_3", "spectrum_4", "spectrum_5", "spectrum_6", "spectrum_7", "spectrum_8" },
        ["report"] = new[] { "timestamp", "name", "hex", "l", "a", "b", "deltaE00", "status" },
        ["all"] = Array.Empty<string>()
    };

    private void ColorimeterMeasurements_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Clears the selection when a change removes the selected item, which also updates
        // CanRetestSelectedMeasurement.
        if (SelectedMeasurement is not null && !ColorimeterMeasurements.Contains(SelectedMeasurement))
        {
            SelectedMeasurement = null;
        }

        OnPropertyChanged(nameof(HasColorimeterMeasurements));
    }

    private void NotifyColumnLayoutChanged(bool notifySettingsChanged)
    {
        OnPropertyChanged(nameof(VisibleColumns));
        ColumnLayoutChanged?.Invoke(this, EventArgs.Empty);
        if (notifySettingsChanged)
        {
            ColumnSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Updates the backing field and raises PropertyChanged directly, bypassing the setter so no
    /// preset is applied; keys that differ only in case count as unchanged.
    /// </summary>
    private void SetPresetSilently(string? presetKey)
    {
        var normalized = NormalizePresetKey(presetKey);
        if (string.Equals(_selectedColumnPresetKey, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _selectedColumnPresetKey = normalized;
        OnPropertyChanged(nameof(SelectedColumnPresetKey));
    }

    /// <summary>
    /// Trims the key and keeps its casing; a blank key, or one that is neither a PresetColumns
    /// entry nor custom, becomes overview. For example, " quality " gives "quality" and "draft"
    /// gives "overview".
    /// </summary>
    private static string NormalizePresetKey(string? presetKey)
    {
        if (string.IsNullOrWhiteSpace(presetKey))
        {
            return DefaultPresetKey;
        }

        var normalized = presetKey.Trim();
        if (!PresetColumns.ContainsKey(normalized) &&
            !string.Equals(normalized, CustomPresetKey, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultPresetKey;
        }

        return normalized;
    }

}

/// <summary>
/// Pairs a preset key with its label; the constructor adds one for each PresetColumns key plus
/// custom.
/// </summary>
public sealed record ColorimeterHistoryColumnPreset(string Key, string Name);

/// <summary>
/// One history table column: key, header, binding path, group, display kind and format are fixed,
/// while visibility, order and width can change and raise PropertyChanged, which the history view
/// model handles.
/// </summary>
public sealed class ColorimeterHistoryColumnOption : ObservableObject
{
    private bool _isVisible;
    private int _displayOrder;
    private double _width;

    public ColorimeterHistoryColumnOption(
        string key,
        string header,
        string bindingPath,
        string group,
        double width,
        int displayOrder,
        string displayKind,
        string stringFormat)
    {
        Key = key;
        Header = header;
        BindingPath = bindingPath;
        Group = group;
        DefaultWidth = width;
        // Current width and order start at the defaults, which stay fixed so that presets and
        // restores can return to them.
        _width = width;
        DefaultDisplayOrder = displayOrder;
        _displayOrder = displayOrder;
        DisplayKind = displayKind;
        StringFormat = stringFormat;
    }

    public string Key { get; }
    public string Header { get; }
    public string BindingPath { get; }
    public string Group { get; }
    public double DefaultWidth { get; }
    public int DefaultDisplayOrder { get; }
    public string DisplayKind { get; }
    public string StringFormat { get; }
    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public int DisplayOrder
    {
        get => _displayOrder;
        set => SetProperty(ref _displayOrder, value);
    }

    public double Width
    {
        get => _width;
        set => SetProperty(ref _width, value);
    }
}
