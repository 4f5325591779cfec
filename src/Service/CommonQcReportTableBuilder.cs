/*
 * Turns measurement records into a report table of string cells. The columns are index, name and
 * time, then the product's exported report fields by DisplayOrder, then status. English labels are
 * used when the language is "en" (case-insensitive); any other value gives Chinese labels. Rows
 * are sorted newest first and numbered from 1 in that order. Each row stores its cells in a
 * dictionary keyed by column key, along with the record id, record type and overall status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Service;

public static class CommonQcReportTableBuilder
{
    public static CommonQcReportTable Build(ProductDefinition product, IEnumerable<MeasurementRecordData> records, string language = "zh")
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(records);

        var columns = BuildColumns(product, language).ToList();
        // The index is assigned after sorting, so row 1 is the most recent record.
        var rows = records
            .OrderByDescending(item => item.MeasuredAt)
            .Select((record, index) => BuildRow(record, columns, index + 1))
            .ToList();

        return new CommonQcReportTable(product.Key, columns, rows);
    }

    private static IEnumerable<CommonQcReportColumn> BuildColumns(ProductDefinition product, string language)
    {
        var isEnglish = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);
        yield return new CommonQcReportColumn("index", "#", "", "meta", 0, true);
        yield return new CommonQcReportColumn("name", isEnglish ? "Name" : "名称", "", "meta", 1, true);
        yield return new CommonQcReportColumn("time", isEnglish ? "Time" : "时间", "", "meta", 2, true);

        foreach (var field in product.FieldSchema.ReportFields.Where(item => item.IsExported).OrderBy(item => item.DisplayOrder))
        {
            var label = isEnglish ? field.LabelEn : field.LabelZh;
            yield return new CommonQcReportColumn(field.Key, label, field.Unit, field.Role, field.DisplayOrder, field.IsPrimary)
            {
                Format = field.Format,
                Group = field.Group,
                DisplayKind = field.DisplayKind,
                DefaultVisible = field.DefaultVisible,
            };
        }

        // Using int.MaxValue as the order value places status after every schema field, whatever
        // their DisplayOrder.
        yield return new CommonQcReportColumn("status", isEnglish ? "Status" : "状态", "", "result", int.MaxValue, true);
    }

    private static CommonQcReportRow BuildRow(MeasurementRecordData record, IReadOnlyList<CommonQcReportColumn> columns, int index)
    {
        // Meta cells are filled in first. Keys compare without regard to case.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["index"] = index.ToString(CultureInfo.InvariantCulture),
            ["name"] = record.Name,
            ["time"] = FormatTime(record.MeasuredAt),
            ["status"] = record.Result.OverallStatus,
        };

        foreach (var column in columns)
        {
            // A schema field whose key matches a meta key (such as "Name") is skipped so it cannot
            // overwrite the meta cell; a repeated field key keeps its first value.
            if (values.ContainsKey(column.Key))
            {
                continue;
            }

            // This lookup into record.Values is case-sensitive, unlike the dictionary it fills.
            values[column.Key] = FormatValue(record.Values.FirstOrDefault(item => item.Key == column.Key), column);
        }

        // A blank record type becomes "sample", the same rule the CSV exporter uses.
        return new CommonQcReportRow(record.Id, string.IsNullOrWhiteSpace(record.RecordType) ? "sample" : record.RecordType, record.Result.OverallStatus, values);
    }

    /// <summary>
    /// Missing values give "", and text passes through unchanged. Numbers use the column format, or
    /// "0.###" when it is blank, with invariant culture.
    /// </summary>
    internal static string FormatValue(MeasurementValueData? value, CommonQcReportColumn column)
    {
        if (value is null)
        {
            return "";
        }

        if (!value.NumberValue.HasValue)
        {
            return value.TextValue;
        }

        return value.NumberValue.Value.ToString(ResolveFormat(column), CultureInfo.InvariantCulture);
    }

    private static string ResolveFormat(CommonQcReportColumn column)
    {
        return string.IsNullOrWhiteSpace(column.Format) ? "0.###" : column.Format;
    }

    private static string FormatTime(DateTime value)
    {
        return value == default || value == DateTime.MinValue ? "" : value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Columns and Rows are plain mutable lists that are handed to callers.
/// </summary>
public sealed record CommonQcReportTable(string ProductKey, List<CommonQcReportColumn> Columns, List<CommonQcReportRow> Rows);
