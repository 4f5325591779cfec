/*
 * Plain mutable data holders for quality-control measurements. A measurement record bundles a
 * device snapshot, ordered display values, a per-field result and the raw product payload. It can
 * also point at a standard sample through an id plus a copied snapshot of that standard's values.
 * A standard sample carries its own values and per-field tolerance rules, while settings and
 * payloads are keyed dictionaries split by value type. None of the classes has behaviour, and
 * every string, list and dictionary property starts empty, so a freshly built object has no null
 * members except the ones declared nullable.
 */
using System.Collections.Generic;

namespace 光泽度Pro.Core.Qc;

public sealed class DeviceInfoData
{
    public string ProductKind { get; set; } = "";
    public string ModelName { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string FirmwareVersion { get; set; } = "";
    public string TransportKind { get; set; } = "";
    public string TransportId { get; set; } = "";
    public List<string> Capabilities { get; set; } = new();
    public Dictionary<string, string> RawProperties { get; set; } = new();
}

public sealed class HistoryColumnPreferenceData
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Columns start visible, so hiding one needs an explicit false.
    /// </summary>
    public bool IsVisible { get; set; } = true;
    public int DisplayOrder { get; set; }
    public double Width { get; set; }
}

public sealed class MeasurementRecordData
{
    public string Id { get; set; } = "";
    public string CloudId { get; set; } = "";
    public string ProductKind { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A new record counts as a "sample" record unless the caller sets another type.
    /// </summary>
    public string RecordType { get; set; } = "sample";
    public DateTime MeasuredAt { get; set; }
    public DeviceInfoData DeviceSnapshot { get; set; } = new();
    public List<MeasurementValueData> Values { get; set; } = new();
    public MeasurementResultData Result { get; set; } = new();
    public ProductPayloadData RawPayload { get; set; } = new();
    /// <summary>
    /// Both standard links are nullable, so a record with no reference standard keeps them null
    /// rather than empty.
    /// </summary>
    public string? StandardSampleId { get; set; }
    public StandardSnapshotData? StandardSnapshot { get; set; }
}

public sealed class StandardSnapshotData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<MeasurementValueData> Values { get; set; } = new();
}

public sealed class MeasurementResultData
{
    public string OverallStatus { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<FieldResultData> FieldResults { get; set; } = new();
}

public sealed class FieldResultData
{
    public string FieldKey { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Both are nullable, so a field result can exist without a numeric difference or tolerance,
    /// and a missing value stays distinct from zero.
    /// </summary>
    public double? Difference { get; set; }
    public double? Tolerance { get; set; }
}

public sealed class MeasurementValueData
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// A value can carry a number, a text, or both; NumberValue stays null when no number is set,
    /// while TextValue falls back to an empty string.
    /// </summary>
    public double? NumberValue { get; set; }
    public string TextValue { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Role { get; set; } = "";
    public string Status { get; set; } = "";
    public int DisplayOrder { get; set; }
}

public sealed class ProductPayloadData
{
    public Dictionary<string, string> TextValues { get; set; } = new();
    public Dictionary<string, double> NumberValues { get; set; } = new();
    public Dictionary<string, byte[]> BinaryValues { get; set; } = new();
}

public sealed class ProductSettingsData
{
    public Dictionary<string, string> TextValues { get; set; } = new();
    public Dictionary<string, double> NumberValues { get; set; } = new();
    public Dictionary<string, bool> BooleanValues { get; set; } = new();
}

public sealed class StandardSampleData
{
    public string Id { get; set; } = "";
    public string CloudId { get; set; } = "";
    public string ProductKind { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime MeasuredAt { get; set; }
    public DeviceInfoData DeviceSnapshot { get; set; } = new();
    public List<MeasurementValueData> Values { get; set; } = new();
    public List<ToleranceRuleData> Tolerances { get; set; } = new();
    public ProductPayloadData RawPayload { get; set; } = new();
}

public sealed class ToleranceRuleData
{
    public string FieldKey { get; set; } = "";
    /// <summary>
    /// Each bound is optional, and a null limit or tolerance means absent rather than zero.
    /// </summary>
    public double? LowerLimit { get; set; }
    public double? UpperLimit { get; set; }
    public double? AbsoluteTolerance { get; set; }
    public string Unit { get; set; } = "";
}
