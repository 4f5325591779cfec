/*
 * Turns one project measurement record into a versioned sync payload built from plain settable
 * objects for group, record, device and standard. Build fills gaps from the project. A missing
 * standard is looked up by the record's standard id, first among the project's stored QC standards
 * and then among standard samples projected from the workspace. A device snapshot without model or
 * serial falls back to the project's last device. Identifiers prefer cloud ids over local ids.
 */
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Service;

public static class CommonQcSyncPayloadBuilder
{
    /// <summary>
    /// Build writes this into SchemaVersion; a payload created by other code keeps the int default
    /// of 0.
    /// </summary>
    public const int CurrentSchemaVersion = 3;

    public static CommonQcSyncPayload Build(
        ProjectData project,
        MeasurementRecordData record,
        StandardSampleData? standard = null)
    {
        // A standard passed in by the caller is used as is. Otherwise the record's
        // StandardSampleId is resolved, and when nothing matches, Standard stays null in the
        // payload.
        standard ??= FindStandard(project, record.StandardSampleId);
        // A snapshot counts only if its model name or serial number is non-blank; for example, a
        // snapshot holding just a firmware version is replaced by project.LastDevice.
        var device = HasDevice(record.DeviceSnapshot) ? record.DeviceSnapshot : project.LastDevice;
        return new CommonQcSyncPayload
        {
            SchemaVersion = CurrentSchemaVersion,
            ProductKind = record.ProductKind,
            SourceApp = "desktop",
            Group = new CommonQcSyncGroup
            {
                GroupId = FirstNonEmpty(project.CloudId, project.Id),
                GroupName = project.ProjectName,
                GroupDate = project.CreatedDate == default ? record.MeasuredAt : project.CreatedDate
            },
            Record = new CommonQcSyncRecord
            {
                RecordId = FirstNonEmpty(record.CloudId, record.Id),
                RecordType = string.IsNullOrWhiteSpace(record.RecordType) ? "sample" : record.RecordType,
                SampleName = record.Name,
                MeasuredAt = record.MeasuredAt
            },
            Device = new CommonQcSyncDevice
            {
                Model = device.ModelName,
                SerialNumber = device.SerialNumber,
                FirmwareVersion = device.FirmwareVersion,
                TransportKind = device.TransportKind,
                TransportId = device.TransportId
            },
            Standard = standard is null ? null : new CommonQcSyncStandard
            {
                StandardId = FirstNonEmpty(standard.CloudId, standard.Id),
                StandardName = standard.Name,
                Values = standard.Values.ToList()
            },
            Values = record.Values.ToList(),
            Result = record.Result,
            RawPayload = record.RawPayload
        };
    }

    /// <summary>
    /// A blank id returns null without searching. Otherwise either Id or CloudId may match,
    /// ignoring case.
    /// </summary>
    private static StandardSampleData? FindStandard(ProjectData project, string standardId)
    {
        if (string.IsNullOrWhiteSpace(standardId))
        {
            return null;
        }
        // The projection from the workspace against the last device runs only when no stored QC
        // standard matches, and it is searched with the same rule.
        return project.QcStandards.FirstOrDefault(item => item.Id.Equals(standardId, StringComparison.OrdinalIgnoreCase) ||
                                                         item.CloudId.Equals(standardId, StringComparison.OrdinalIgnoreCase)) ??
            WorkspaceQcProjection.ToStandardSamples(project, project.LastDevice)
                .FirstOrDefault(item => item.Id.Equals(standardId, StringComparison.OrdinalIgnoreCase) ||
                                        item.CloudId.Equals(standardId, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasDevice(DeviceInfoData device) =>
        !string.IsNullOrWhiteSpace(device.ModelName) || !string.IsNullOrWhiteSpace(device.SerialNumber);

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or "" if there is none. For
    /// example, ("", "local-1") yields "local-1", so a blank CloudId falls back to Id.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
}

/// <summary>
/// Build sets every property. The initialisers keep a default-constructed payload free of null
/// members except Standard.
/// </summary>
public sealed class CommonQcSyncPayload
{
    public int SchemaVersion { get; set; }
    public string ProductKind { get; set; } = "";
    public string SourceApp { get; set; } = "desktop";
    public CommonQcSyncGroup Group { get; set; } = new();
    public CommonQcSyncRecord Record { get; set; } = new();
    public CommonQcSyncDevice Device { get; set; } = new();
    public CommonQcSyncStandard? Standard { get; set; }
    public List<MeasurementValueData> Values { get; set; } = new();
    public MeasurementResultData Result { get; set; } = new();
    public ProductPayloadData RawPayload { get; set; } = new();
}

public sealed class CommonQcSyncGroup
{
    public string GroupId { get; set; } = "";
    public string GroupName { get; set; } = "";
    public DateTime GroupDate { get; set; }
}

public sealed class CommonQcSyncRecord
{
    public string RecordId { get; set; } = "";
    public string RecordType { get; set; } = "sample";
    public string SampleName { get; set; } = "";
    public DateTime MeasuredAt { get; set; }
}

public sealed class CommonQcSyncDevice
{
    public string Model { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string FirmwareVersion { get; set; } = "";
    public string TransportKind { get; set; } = "";
    public string TransportId { get; set; } = "";
}

public sealed class CommonQcSyncStandard
{
    public string StandardId { get; set; } = "";
    public string StandardName { get; set; } = "";
    public List<MeasurementValueData> Values { get; set; } = new();
}
