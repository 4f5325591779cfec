/*
 * Holds view-model state for a QC workspace. One device-info, one standard-samples and one history
 * view model are created per workspace. StandardSamplesViewModel keeps an observable list of
 * standards (newest first), the current selection, and display columns built from the schema's
 * standard fields. Select, RenameStandard and RemoveStandard find a standard by Id and return
 * false when none matches.
 */
using System.Collections.ObjectModel;
using System.Linq;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.ViewModel.Common;

public sealed class QcWorkspaceViewModel
{
    public DeviceInfoViewModel DeviceInfo { get; } = new DeviceInfoViewModel();

    public StandardSamplesViewModel StandardSamples { get; } = new StandardSamplesViewModel();

    public MeasurementHistoryViewModel MeasurementHistory { get; } = new MeasurementHistoryViewModel();
}

public sealed class StandardSamplesViewModel
{
    public ObservableCollection<StandardSampleData> Standards { get; } = new();

    public StandardSampleData? SelectedStandard { get; private set; }

    public ObservableCollection<MeasurementHistoryColumn> Columns { get; } = new();

    public void SetSchema(ProductFieldSchema schema, string language = "zh")
    {
        Columns.Clear();
        // Every standard field becomes a column, whether or not it is exported. Here language is
        // compared case-sensitively, so "EN" gets Chinese labels, unlike the report builder.
        foreach (var field in schema.StandardFields.OrderBy(item => item.DisplayOrder))
        {
            Columns.Add(new MeasurementHistoryColumn(field.Key,
                language == "en" ? field.LabelEn : field.LabelZh,
                field.Unit,
                field.IsPrimary,
                field.IsExported,
                field.DisplayOrder,
                "number",
                "",
                "",
                true,
                false,
                false,
                118d));
        }
    }

    public void Load(System.Collections.Generic.IEnumerable<StandardSampleData> standards, string? selectedStandardId = null)
    {
        Standards.Clear();
        foreach (var standard in standards.OrderByDescending(item => item.MeasuredAt))
        {
            Standards.Add(standard);
        }

        // An unknown or blank id falls back to the newest standard; an empty list leaves the
        // selection null.
        SelectedStandard = !string.IsNullOrWhiteSpace(selectedStandardId)
            ? Standards.FirstOrDefault(item => item.Id == selectedStandardId) ?? Standards.FirstOrDefault()
            : Standards.FirstOrDefault();
    }

    public bool Select(string id)
    {
        var standard = Standards.FirstOrDefault(item => item.Id == id);
        if (standard is null)
        {
            return false;
        }

        SelectedStandard = standard;
        return true;
    }

    public bool RenameStandard(string id, string name)
    {
        var standard = Standards.FirstOrDefault(item => item.Id == id);
        if (standard is null)
        {
            return false;
        }

        // The name is changed on the shared object itself. ObservableCollection raises no event
        // for this change because the item stays in place.
        standard.Name = name;
        return true;
    }

    public bool RemoveStandard(string id)
    {
        var standard = Standards.FirstOrDefault(item => item.Id == id);
        if (standard is null)
        {
            return false;
        }

        var removed = Standards.Remove(standard);
        // The selection moves to the newest remaining standard only when the removed one was
        // selected, and becomes null if the list is now empty.
        if (removed && SelectedStandard?.Id == id)
        {
            SelectedStandard = Standards.FirstOrDefault();
        }

        return removed;
    }

    public string GetDisplayValue(StandardSampleData standard, string fieldKey)
    {
        var value = standard.Values.FirstOrDefault(item => item.Key == fieldKey);
        if (value is null)
        {
            return "";
        }

        if (value.NumberValue.HasValue)
        {
            // No culture is passed, so the current culture decides the separator, e.g. 1.5 shows
            // as "1,5" under a comma-decimal culture. A unit is added after a space.
            var text = value.NumberValue.Value.ToString("0.###");
            return string.IsNullOrWhiteSpace(value.Unit) ? text : $"{text} {value.Unit}";
        }

        return value.TextValue;
    }
}
