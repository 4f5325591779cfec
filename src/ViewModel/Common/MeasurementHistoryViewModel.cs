/*
 * Keeps measurement records with a text-search filter, together with the set of table columns used
 * to show them. SetSchema rebuilds the columns from fixed meta columns plus the schema's history
 * fields. Load, RenameRecord and RemoveRecord change Records and then rebuild FilteredRecords.
 * Column visibility, order and width come from one of three places: a named preset, saved
 * per-column settings from ApplyColumnSettings, or a direct edit to a column, which switches the
 * selected preset to "custom". The _isApplyingColumnSettings flag stops the code's own column
 * writes from counting as edits. ColumnSettingsChanged is raised only for preset selection or
 * column edits, and only once presets are configured.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.ViewModel.Common;

/// <summary>
/// Names a preset for display; the column keys it shows are held separately, under the same Key, in
/// the dictionary passed to ConfigureColumnPresets.
/// </summary>
public sealed record MeasurementHistoryColumnPreset(
    string Key,
    string Name);

/// <summary>
/// Only DisplayOrder, IsVisible and Width can change after construction. The view model listens for
/// those three property changes. The Default* values are kept so that presets and saved settings
/// can restore a column.
/// </summary>
public sealed class MeasurementHistoryColumn : ObservableObject
{
    private bool _isVisible;
    private int _displayOrder;
    private double _width;

    public MeasurementHistoryColumn(
        string key,
        string label,
        string unit,
        bool isPrimary,
        bool isExported,
        int displayOrder,
        string displayKind = "number",
        string format = "",
        string group = "",
        bool isVisible = true,
        bool isEditable = false,
        bool isMeta = false,
        double width = 118)
    {
        Key = key;
        Label = label;
        Unit = unit;
        IsPrimary = isPrimary;
        IsExported = isExported;
        // The default and the current order both start from displayOrder, and the default never
        // changes, so it can be restored later.
        DefaultDisplayOrder = displayOrder;
        _displayOrder = displayOrder;
        DisplayKind = displayKind;
        Format = format;
        Group = group;
        _isVisible = isVisible;
        IsEditable = isEditable;
        IsMeta = isMeta;
        DefaultWidth = width;
        _width = width;
    }

    public string Key { get; }

    public string Label { get; }

    public string Unit { get; }

    public bool IsPrimary { get; }

    public bool IsExported { get; }

    public int DefaultDisplayOrder { get; }

    public string DisplayKind { get; }

    public string Format { get; }

    public string Group { get; }

    public bool IsEditable { get; }

    public bool IsMeta { get; }

    public double DefaultWidth { get; }

    public int DisplayOrder
    {
        get => _displayOrder;
        // SetProperty raises PropertyChanged only when the value differs, so assigning the same
        // order does not mark the layout as custom.
        set => SetProperty(ref _displayOrder, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public double Width
    {
        get => _width;
        set => SetProperty(ref _width, value);
    }
}

public sealed class MeasurementHistoryViewModel : ObservableObject
{
    private const string DefaultPresetKey = "default";
    private const string CustomPresetKey = "custom";

    /// <summary>
    /// Maps a preset key to the column keys it shows, ignoring case; the key "all" is special-cased
    /// in ApplyColumnPreset and needs no list.
    /// </summary>
    private readonly Dictionary<string, string[]> _columnPresetKeys = new(StringComparer.OrdinalIgnoreCase);
    private string _searchText = "";
    private MeasurementRecordData? _selectedRecord;
    private string _defaultColumnPresetKey = DefaultPresetKey;
    private string _selectedColumnPresetKey = DefaultPresetKey;
    /// <summary>
    /// While true, Column_PropertyChanged ignores column changes, so bulk updates do not switch the
    /// preset to "custom".
    /// </summary>
    private bool _isApplyingColumnSettings;

    public ObservableCollection<MeasurementHistoryColumn> Columns { get; } = new();

    /// <summary>
    /// Returns the same collection instance as Columns, not a copy.
    /// </summary>
    public ObservableCollection<MeasurementHistoryColumn> ColumnOptions => Columns;

    public ObservableCollection<MeasurementHistoryColumnPreset> ColumnPresets { get; } = new();

    public ObservableCollection<MeasurementRecordData> Records { get; } = new();

    public ObservableCollection<MeasurementRecordData> FilteredRecords { get; } = new();

    /// <summary>
    /// Builds a new list on every read, so the code raises PropertyChanged for it by hand after
    /// each layout change.
    /// </summary>
    public IReadOnlyList<MeasurementHistoryColumn> VisibleColumns =>
        Columns.Where(item => item.IsVisible)
            .OrderBy(item => item.DisplayOrder)
            .ToList();

    /// <summary>
    /// Stays false until presets are configured. While it is false, ApplyColumnPreset does nothing
    /// and ApplyColumnSettings only notifies listeners.
    /// </summary>
    public bool HasColumnSettings => ColumnPresets.Count > 0;

    public MeasurementRecordData? SelectedRecord
    {
        get => _selectedRecord;
        set => SetProperty(ref _selectedRecord, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // An unchanged value skips re-filtering.
            if (!SetProperty(ref _searchText, value))
            {
                return;
            }

            RefreshFilteredRecords();
        }
    }

    public string SelectedColumnPresetKey
    {
        get => _selectedColumnPresetKey;
        set
        {
            // Blank or unknown keys become the default preset key, so the stored value can differ
            // from the assigned one; for example, assigning "missing" stores
            // _defaultColumnPresetKey.
            var normalized = NormalizePresetKey(value);
            if (!SetProperty(ref _selectedColumnPresetKey, normalized))
            {
                return;
            }

            // "custom" only records that the layout was edited by hand and has no column list, so
            // selecting it changes no columns.
            if (!string.Equals(normalized, CustomPresetKey, StringComparison.OrdinalIgnoreCase))
            {
                ApplyColumnPreset(normalized, notifySettingsChanged: true);
            }
        }
    }

    public event EventHandler? ColumnLayoutChanged;

    public event EventHandler? ColumnSettingsChanged;

    public void SetSchema(ProductFieldSchema schema, string language = "zh")
    {
        // Unsubscribes before clearing so that discarded columns no longer trigger the layout
        // handler.
        foreach (var column in Columns)
        {
            column.PropertyChanged -= Column_PropertyChanged;
        }

        Columns.Clear();
        // Meta columns are added first. Orders -40, -30 and -20 sort them ahead of schema fields
        // with higher orders, and 10000 puts status after lower ones.
        AddMetaColumns(language);
        foreach (var field in schema.HistoryColumns.OrderBy(item => item.DisplayOrder))
        {
            // Language "en" picks LabelEn; any other value picks LabelZh. Visibility starts from
            // DefaultVisible, because no preset or saved setting is re-applied here.
            AddColumn(new MeasurementHistoryColumn(
                field.Key,
                string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? field.LabelEn : field.LabelZh,
                field.Unit,
                field.IsPrimary,
                field.IsExported,
                field.DisplayOrder,
                field.DisplayKind,
                field.Format,
                field.Group,
                field.DefaultVisible));
        }

        OnPropertyChanged(nameof(VisibleColumns));
        ColumnLayoutChanged?.Invoke(this, EventArgs.Empty);
        RefreshFilteredRecords();
    }

    public void Load(IEnumerable<MeasurementRecordData> records)
    {
        Records.Clear();
        // Records are kept newest first by MeasuredAt.
        foreach (var record in records.OrderByDescending(item => item.MeasuredAt))
        {
            Records.Add(record);
        }

        // The new list may hold different instances, so the selection is matched again by Id and
        // ProductKind. If no match is found, the selection becomes null.
        if (SelectedRecord is not null)
        {
            var selectedRecord = SelectedRecord;
            SelectedRecord = Records.FirstOrDefault(item =>
                IsSameRecord(item, selectedRecord));
        }

        RefreshFilteredRecords();
    }

    public IReadOnlyList<MeasurementRecordData> GetFilteredRecords() => FilteredRecords.ToList();

    public bool RenameRecord(string id, string name)
    {
        // The Id match here is case-sensitive, unlike IsSameRecord, which ignores case.
        var record = Records.FirstOrDefault(item => item.Id == id);
        if (record is null)
        {
            return false;
        }

        // A blank name is replaced by the record type's display label, so a record never ends up
        // with an empty name.
        record.Name = NormalizeName(name, record.RecordType);
        RefreshFilteredRecords();
        return true;
    }

    public bool RemoveRecord(string id)
    {
        var record = Records.FirstOrDefault(item => item.Id == id);
        if (record is null)
        {
            return false;
        }

        // The selection is cleared before removal so that it never points at a record no longer in
        // Records.
        if (SelectedRecord is not null && IsSameRecord(SelectedRecord, record))
        {
            SelectedRecord = null;
        }

        var removed = Records.Remove(record);
        RefreshFilteredRecords();
        return removed;
    }

    /// <summary>
    /// Leaves columns and presets untouched; FilteredRecords is emptied directly rather than
    /// rebuilt.
    /// </summary>
    public void Clear()
    {
        Records.Clear();
        FilteredRecords.Clear();
        SelectedRecord = null;
    }

    public void ClearColumnPresets()
    {
        // After this, HasColumnSettings is false and the preset key returns to "default".
        _columnPresetKeys.Clear();
        ColumnPresets.Clear();
        _defaultColumnPresetKey = DefaultPresetKey;
        SetPresetSilently(DefaultPresetKey);
        OnPropertyChanged(nameof(HasColumnSettings));
    }

    public void ConfigureColumnPresets(
        IEnumerable<MeasurementHistoryColumnPreset> presets,
        IReadOnlyDictionary<string, string[]> presetColumns,
        string? defaultPresetKey = null)
    {
        _columnPresetKeys.Clear();
        ColumnPresets.Clear();

        foreach (var preset in presets)
        {
            ColumnPresets.Add(preset);
        }

        // The keys in presetColumns need not match the presets list; NormalizePresetKey accepts a
        // key found in either.
        foreach (var preset in presetColumns)
        {
            _columnPresetKeys[preset.Key] = preset.Value;
        }

        // Normalization falls back to the previous default key. A null or unknown defaultPresetKey
        // therefore keeps the old default, and no column layout is applied here.
        var normalizedDefaultKey = NormalizePresetKey(defaultPresetKey);
        _defaultColumnPresetKey = normalizedDefaultKey;
        SetPresetSilently(normalizedDefaultKey);
        OnPropertyChanged(nameof(HasColumnSettings));
    }

    public void AddSupplementalColumn(
        string key,
        string label,
        string unit,
        int displayOrder,
        string displayKind = "text",
        string format = "",
        string group = "meta",
        bool defaultVisible = false,
        bool isPrimary = false,
        bool isEditable = false)
    {
        // A key already present, in any letter case, is ignored, so repeated calls add at most one
        // column.
        if (Columns.Any(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        AddColumn(new MeasurementHistoryColumn(
            key,
            label,
            unit,
            isPrimary,
            isExported: true,
            displayOrder,
            displayKind,
            format,
            group,
            defaultVisible,
            isEditable));
        // No preset is re-applied, so the new column's visibility is defaultVisible whatever
        // preset is selected.
        OnPropertyChanged(nameof(VisibleColumns));
        ColumnLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyColumnSettings(
        IEnumerable<HistoryColumnPreferenceData>? settings,
        string presetKey)
    {
        // Entries with blank keys are dropped before anything else.
        var normalized = (settings ?? Enumerable.Empty<HistoryColumnPreferenceData>())
            .Where(item => !string.IsNullOrWhiteSpace(item.Key))
            .ToList();
        // Without presets, the saved settings are ignored and listeners are only told to refresh.
        if (!HasColumnSettings)
        {
            NotifyColumnLayoutChanged(notifySettingsChanged: false);
            return;
        }

        var normalizedPresetKey = NormalizePresetKey(presetKey);
        // With no usable settings, the named preset is applied instead. "custom" has no column
        // list, so it falls back to the default preset.
        if (normalized.Count == 0)
        {
            var fallbackPresetKey = string.Equals(
                normalizedPresetKey,
                CustomPresetKey,
                StringComparison.OrdinalIgnoreCase)
                    ? _defaultColumnPresetKey
                    : normalizedPresetKey;
            ApplyColumnPreset(fallbackPresetKey, notifySettingsChanged: false);
            return;
        }

        _isApplyingColumnSettings = true;
        try
        {
            // Duplicate keys that differ only in case keep the first entry; for example, "Gloss"
            // then "gloss" uses the "Gloss" setting.
            var settingsByKey = normalized
                .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(item => item.Key, item => item.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var column in Columns)
            {
                if (settingsByKey.TryGetValue(column.Key, out var setting))
                {
                    column.IsVisible = setting.IsVisible;
                    column.DisplayOrder = setting.DisplayOrder;
                    // A width of zero or less keeps the column's current width rather than
                    // resetting it.
                    if (setting.Width > 0)
                    {
                        column.Width = setting.Width;
                    }
                }
                else
                {
                    // Columns absent from the settings are hidden and reset, so a column added
                    // after the settings were saved starts hidden.
                    column.IsVisible = false;
                    column.DisplayOrder = column.DefaultDisplayOrder;
                    column.Width = column.DefaultWidth;
                }
            }

            // The given preset key is recorded as the selection even if the settings differ from
            // that preset's columns.
            SetPresetSilently(normalizedPresetKey);
        }
        finally
        {
            // The finally block ensures an exception mid-loop cannot leave column edits
            // permanently ignored.
            _isApplyingColumnSettings = false;
        }

        NotifyColumnLayoutChanged(notifySettingsChanged: false);
    }

    public List<HistoryColumnPreferenceData> CreateColumnSettingsSnapshot()
    {
        // Includes hidden columns and orders by DisplayOrder, so the result can be passed back to
        // ApplyColumnSettings.
        return Columns
            .OrderBy(item => item.DisplayOrder)
            .Select(item => new HistoryColumnPreferenceData
            {
                Key = item.Key,
                IsVisible = item.IsVisible,
                DisplayOrder = item.DisplayOrder,
                Width = item.Width,
            })
            .ToList();
    }

    public void ResetToDefaultColumns()
    {
        // Goes through the setter, so the preset is applied and ColumnSettingsChanged raised only
        // if the selection actually changes.
        SelectedColumnPresetKey = _defaultColumnPresetKey;
    }

    public void ShowAllColumns()
    {
        // "all" takes effect only if it is a configured preset key; otherwise NormalizePresetKey
        // maps it to the default preset.
        SelectedColumnPresetKey = "all";
    }

    public string GetDisplayValue(MeasurementRecordData record, string fieldKey)
    {
        // The first value with an exactly matching key is used. The format is always "0.###" and a
        // non-blank unit is always appended; for example, 12.34567 shows as "12.346" (culture
        // decimal separator).
        var value = record.Values.FirstOrDefault(item => item.Key == fieldKey);
        if (value is null)
        {
            return "";
        }

        if (value.NumberValue is not null)
        {
            var text = value.NumberValue.Value.ToString("0.###", CultureInfo.CurrentCulture);
            return string.IsNullOrWhiteSpace(value.Unit) ? text : $"{text} {value.Unit}";
        }

        return value.TextValue;
    }

    public string GetDisplayValue(MeasurementRecordData record, MeasurementHistoryColumn column, bool includeUnit = false)
    {
        // Meta columns read record properties rather than entries in Values.
        if (column.IsMeta)
        {
            return GetMetaDisplayValue(record, column.Key);
        }

        var value = record.Values.FirstOrDefault(item => item.Key == column.Key);
        if (value is null)
        {
            return "";
        }

        if (value.NumberValue is not null)
        {
            // Uses the column's Format, or "0.###" when it is blank; the unit is added only when
            // includeUnit is set and the unit is non-blank.
            var text = FormatNumber(value.NumberValue.Value, column.Format);
            return includeUnit && !string.IsNullOrWhiteSpace(value.Unit)
                ? $"{text} {value.Unit}"
                : text;
        }

        return value.TextValue;
    }

    public string GetColumnHeader(MeasurementHistoryColumn column)
    {
        return string.IsNullOrWhiteSpace(column.Unit)
            ? column.Label
            : $"{column.Label} {column.Unit}";
    }

    private void AddMetaColumns(string language)
    {
        var isEnglish = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);
        AddColumn(new MeasurementHistoryColumn("timestamp", isEnglish ? "Time" : "时间", "", true, true, -40, "datetime", "yyyy-MM-dd HH:mm:ss", "meta", isMeta: true));
        AddColumn(new MeasurementHistoryColumn("type", isEnglish ? "Type" : "类型", "", true, true, -30, "text", "", "meta", isMeta: true));
        AddColumn(new MeasurementHistoryColumn("name", isEnglish ? "Name" : "名称", "", true, true, -20, "name", "", "meta", isEditable: true, isMeta: true));
        AddColumn(new MeasurementHistoryColumn("status", isEnglish ? "Status" : "判定", "", true, true, 10000, "status", "", "meta", isMeta: true));
    }

    private void AddColumn(MeasurementHistoryColumn column)
    {
        column.PropertyChanged += Column_PropertyChanged;
        Columns.Add(column);
    }

    private void RefreshFilteredRecords()
    {
        FilteredRecords.Clear();
        foreach (var record in BuildFilteredRecords())
        {
            FilteredRecords.Add(record);
        }
    }

    private IEnumerable<MeasurementRecordData> BuildFilteredRecords()
    {
        // Matching is a case-insensitive substring test on the trimmed query. Numbers are compared
        // in their "0.###" form, so stored 12.3456 matches "12.346" but not "12.3456".
        var query = SearchText.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            // An empty query returns Records itself; RefreshFilteredRecords copies it into
            // FilteredRecords.
            return Records;
        }

        return Records.Where(record =>
            Contains(record.Name, query) ||
            Contains(record.RecordType, query) ||
            Contains(GetRecordTypeDisplay(record.RecordType), query) ||
            Contains(record.Result.OverallStatus, query) ||
            record.Values.Any(value =>
                Contains(value.TextValue, query) ||
                Contains(value.NumberValue?.ToString("0.###", CultureInfo.CurrentCulture), query) ||
                Contains(value.Label, query)));
    }

    private static string GetMetaDisplayValue(MeasurementRecordData record, string key)
    {
        return key switch
        {
            "timestamp" => record.MeasuredAt == DateTime.MinValue
                ? ""
                : record.MeasuredAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture),
            "type" => GetRecordTypeDisplay(record.RecordType),
            "name" => record.Name,
            "status" => record.Result.OverallStatus,
            _ => "",
        };
    }

    public static string GetRecordTypeDisplay(string? recordType)
    {
        // Type names are matched after trimming and lowercasing. Null, blank and unknown types all
        // get the sample label.
        var normalized = string.IsNullOrWhiteSpace(recordType) ? "sample" : recordType.Trim().ToLowerInvariant();
        return normalized switch
        {
            "standard" => "标准样",
            "opacity" => "遮盖力",
            "black" => "黑底",
            "white" => "白底",
            _ => "样品",
        };
    }

    public static string NormalizeName(string? name, string? recordType)
    {
        var normalized = (name ?? "").Trim();
        return string.IsNullOrWhiteSpace(normalized)
            ? GetRecordTypeDisplay(recordType)
            : normalized;
    }

    private static string FormatNumber(double value, string? format)
    {
        // A blank format falls back to "0.###"; otherwise the trimmed format string goes straight
        // to double.ToString.
        var normalizedFormat = string.IsNullOrWhiteSpace(format) ? "0.###" : format.Trim();
        return value.ToString(normalizedFormat, CultureInfo.CurrentCulture);
    }

    private void ApplyColumnPreset(string presetKey, bool notifySettingsChanged)
    {
        if (!HasColumnSettings)
        {
            return;
        }

        var normalized = NormalizePresetKey(presetKey);
        // An unknown preset falls back to the default one. If the default has no list either,
        // presetKeys stays null and every column is hidden, unless the key is "all".
        if (!_columnPresetKeys.TryGetValue(normalized, out var presetKeys))
        {
            normalized = _defaultColumnPresetKey;
            _columnPresetKeys.TryGetValue(normalized, out presetKeys);
        }

        // "all" shows every current column, including ones not in any preset list.
        var visibleKeys = string.Equals(normalized, "all", StringComparison.OrdinalIgnoreCase)
            ? new HashSet<string>(Columns.Select(item => item.Key), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(presetKeys ?? [], StringComparer.OrdinalIgnoreCase);

        _isApplyingColumnSettings = true;
        try
        {
            foreach (var column in Columns)
            {
                column.IsVisible = visibleKeys.Contains(column.Key);
                // Every preset resets order and width to the column defaults, discarding hand
                // edits.
                column.DisplayOrder = column.DefaultDisplayOrder;
                column.Width = column.DefaultWidth;
            }

            // Records the key actually applied, which may be the default after a fallback.
            SetPresetSilently(normalized);
        }
        finally
        {
            _isApplyingColumnSettings = false;
        }

        NotifyColumnLayoutChanged(notifySettingsChanged);
    }

    private void Column_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the three layout properties count; the flag skips changes the code makes itself.
        if (_isApplyingColumnSettings ||
            e.PropertyName is not (nameof(MeasurementHistoryColumn.IsVisible)
                or nameof(MeasurementHistoryColumn.DisplayOrder)
                or nameof(MeasurementHistoryColumn.Width)))
        {
            return;
        }

        // Any user edit to visibility, order or width marks the layout as "custom".
        SetPresetSilently(CustomPresetKey);
        NotifyColumnLayoutChanged(notifySettingsChanged: HasColumnSettings);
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
    /// Writes the backing field directly to bypass the public setter, which would re-apply the
    /// preset. PropertyChanged is raised only if the key changes, ignoring case.
    /// </summary>
    private void SetPresetSilently(string presetKey)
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
    /// "custom" is always accepted. Any other key must appear in the column dictionary or in
    /// ColumnPresets, otherwise the current default is returned.
    /// </summary>
    private string NormalizePresetKey(string? presetKey)
    {
        if (string.IsNullOrWhiteSpace(presetKey))
        {
            return _defaultColumnPresetKey;
        }

        var trimmed = presetKey.Trim();
        if (string.Equals(trimmed, CustomPresetKey, StringComparison.OrdinalIgnoreCase))
        {
            return CustomPresetKey;
        }

        if (!_columnPresetKeys.ContainsKey(trimmed) &&
            !ColumnPresets.Any(item => item.Key.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return _defaultColumnPresetKey;
        }

        return trimmed;
    }

    private static bool Contains(string? value, string query)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSameRecord(MeasurementRecordData first, MeasurementRecordData second)
    {
        // Two records count as the same when both Id and ProductKind match, ignoring case.
        return string.Equals(first.Id, second.Id, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(first.ProductKind, second.ProductKind, StringComparison.OrdinalIgnoreCase);
    }
}
