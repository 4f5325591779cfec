/*
 * Writes quality-control measurements as CSV text. The output starts with five key/value rows
 * (project, product, export time, device model, device serial) and a blank line. A header row and
 * the table follow: every standard sample first, then every measurement record, each group sorted
 * newest first. The product schema's exported history columns, sorted by DisplayOrder, decide both
 * the header and every row, so cells line up by position. ExportToFile opens a UTF-8 writer with a
 * byte order mark and passes it to Export. Every cell goes through EscapeCsvField.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Service;

public static class CommonQcCsvExporter
{
    public static void Export(TextWriter writer,
        string projectName,
        ProductDefinition product,
        IEnumerable<StandardSampleData> standards,
        IEnumerable<MeasurementRecordData> records,
        DeviceInfoData? device = null)
    {
        // The list is built once so the header and each row walk the same columns in the same
        // order; if they differed, value cells would shift under the wrong heading.
        var exportColumns = product.FieldSchema.HistoryColumns
            .Where(item => item.IsExported)
            .OrderBy(item => item.DisplayOrder)
            .ToList();

        WriteCsvRow(writer, "项目名称", projectName);
        WriteCsvRow(writer, "产品", product.DisplayNameZh);
        WriteCsvRow(writer, "导出时间", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // With no device, these rows are still written with empty values, so the block above the
        // table keeps a fixed shape.
        WriteCsvRow(writer, "设备型号", device?.ModelName ?? "");
        WriteCsvRow(writer, "设备序列号", device?.SerialNumber ?? "");
        writer.WriteLine();

        WriteCsvRow(writer, BuildHeader(exportColumns).ToArray());
        // Standards are written before records, and both groups are sorted by MeasuredAt with the
        // newest first.
        foreach (var standard in standards.OrderByDescending(item => item.MeasuredAt))
        {
            WriteCsvRow(writer, BuildStandardRow(standard, exportColumns).ToArray());
        }

        foreach (var record in records.OrderByDescending(item => item.MeasuredAt))
        {
            WriteCsvRow(writer, BuildRecordRow(record, exportColumns).ToArray());
        }
    }

    public static void ExportToFile(string filePath,
        string projectName,
        ProductDefinition product,
        IEnumerable<StandardSampleData> standards,
        IEnumerable<MeasurementRecordData> records,
        DeviceInfoData? device = null)
    {
        // Passing false overwrites any existing file. The byte order mark lets readers that look
        // for one detect UTF-8 for the Chinese labels.
        using var stream = new StreamWriter(filePath, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        Export(stream, projectName, product, standards, records, device);
    }

    private static IEnumerable<string> BuildHeader(IReadOnlyList<MeasurementFieldDefinition> columns)
    {
        yield return "类型";
        yield return "名称";
        yield return "时间";
        yield return "状态";
        foreach (var column in columns)
        {
            // A unit is appended in parentheses, e.g. label "Gloss" with unit "GU" gives
            // "Gloss(GU)"; a blank unit leaves the label alone.
            yield return string.IsNullOrWhiteSpace(column.Unit) ? column.LabelZh : $"{column.LabelZh}({column.Unit})";
        }
    }

    private static IEnumerable<string> BuildStandardRow(StandardSampleData standard, IReadOnlyList<MeasurementFieldDefinition> columns)
    {
        yield return "standard";
        yield return standard.Name;
        yield return FormatTime(standard.MeasuredAt);
        // Standards carry no status, but the empty cell is still needed to keep the four leading
        // columns aligned with the header.
        yield return "";
        foreach (var column in columns)
        {
            // The key match is ordinal and case-sensitive, and the first match wins. A field the
            // standard lacks becomes an empty cell.
            yield return FormatValue(standard.Values.FirstOrDefault(item => item.Key == column.Key), column);
        }
    }

    private static IEnumerable<string> BuildRecordRow(MeasurementRecordData record, IReadOnlyList<MeasurementFieldDefinition> columns)
    {
        // A blank record type is written as "sample".
        yield return string.IsNullOrWhiteSpace(record.RecordType) ? "sample" : record.RecordType;
        yield return record.Name;
        yield return FormatTime(record.MeasuredAt);
        yield return record.Result.OverallStatus;
        foreach (var column in columns)
        {
            yield return FormatValue(record.Values.FirstOrDefault(item => item.Key == column.Key), column);
        }
    }

    private static string FormatValue(MeasurementValueData? value, MeasurementFieldDefinition field)
    {
        if (value is null)
        {
            return "";
        }

        if (!value.NumberValue.HasValue)
        {
            // Text is returned as-is; a null TextValue still ends up empty because EscapeCsvField
            // maps null to "".
            return value.TextValue;
        }

        var format = ResolveFormat(field);
        // Invariant culture keeps '.' as the decimal point, so numbers never contain commas that
        // would force quoting. Example: 12.3456 with "0.###" gives "12.346".
        return value.NumberValue.Value.ToString(format, CultureInfo.InvariantCulture);
    }

    private static string ResolveFormat(MeasurementFieldDefinition field)
    {
        // The default shows up to three decimals and drops trailing zeros, e.g. 5.0 gives "5".
        return string.IsNullOrWhiteSpace(field.Format) ? "0.###" : field.Format;
    }

    private static string FormatTime(DateTime value)
    {
        // An unset timestamp becomes an empty cell instead of year 0001.
        return value == default || value == DateTime.MinValue ? "" : value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    internal static void WriteCsvRow(TextWriter writer, params string[] fields)
    {
        // This is internal so other code in the assembly can write rows with the same escaping.
        writer.WriteLine(string.Join(",", fields.Select(EscapeCsvField)));
    }

    private static string EscapeCsvField(string? value)
    {
        var text = value ?? string.Empty;
        // Quoting is decided on the raw text, and then any quotes are doubled. Example: He said
        // "hi" becomes "He said ""hi""".
        var needsQuotes = text.Contains(',') || text.Contains('"') || text.Contains('\r') || text.Contains('\n');
        text = text.Replace("\"", "\"\"");
        return needsQuotes ? $"\"{text}\"" : text;
    }
}
