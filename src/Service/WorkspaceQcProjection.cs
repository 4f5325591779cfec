/*
 * Converts a workspace project's stored measurements into generic QC records: device info,
 * standard samples and measurement records. Each record carries keyed values, tolerance rules or a
 * result, and a raw payload of text and number entries. The two list builders choose a per-kind
 * converter from the project's product key, then append colorimeter entries when the project holds
 * colorimeter data, splitting them on the record type "standard". Reflectance and transmittance
 * reuse the gloss angle slots (Angle20/60/85, Tolerance60, Status60) for their own quantities, and
 * their payloads label that reuse under "storageBridge". The class is static and keeps no state
 * between calls.
 */
using System.Globalization;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Products.Transmittance;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Service;

public static class WorkspaceQcProjection
{
    /// <summary>
    /// Resolves the product definition from the key string, so the stored ProductKind is the
    /// registry definition's key rather than the raw argument. Placeholder model or serial text
    /// becomes an empty string. Capabilities are copied into a new list.
    /// </summary>
    public static DeviceInfoData ToDeviceInfoData(
        DeviceData device,
        string productKind = "gloss",
        string transportKind = "",
        string transportId = "")
    {
        var definition = ProductRegistry.Get(ProductRegistry.FromKey(productKind));
        return new DeviceInfoData
        {
            ProductKind = definition.Key,
            ModelName = IsPlaceholder(device.Model) ? "" : device.Model,
            SerialNumber = IsPlaceholder(device.SerialNumber) ? "" : device.SerialNumber,
            TransportKind = transportKind,
            TransportId = transportId,
            Capabilities = definition.CapabilityKeys.ToList()
        };
    }

    /// <summary>
    /// Unlike the DeviceData overload, probe values pass through without placeholder filtering. The
    /// transport kind is stored as its enum name, and RawProperties is copied into a new
    /// dictionary.
    /// </summary>
    public static DeviceInfoData ToDeviceInfoData(ProductProbeResult probe)
    {
        var definition = ProductRegistry.Get(probe.ProductKind);
        return new DeviceInfoData
        {
            ProductKind = probe.ProductKey,
            ModelName = probe.ModelName,
            SerialNumber = probe.SerialNumber,
            TransportKind = probe.TransportKind.ToString(),
            TransportId = probe.TransportId,
            Capabilities = definition.CapabilityKeys.ToList(),
            RawProperties = probe.RawProperties.ToDictionary(item => item.Key, item => item.Value)
        };
    }

    /// <summary>
    /// Standard samples come first from project.Standards, then from colorimeter measurements typed
    /// "standard"; the list is not sorted. A null device becomes one empty DeviceInfoData instance
    /// that every sample shares as its snapshot.
    /// </summary>
    public static List<StandardSampleData> ToStandardSamples(
        ProjectData project,
        DeviceInfoData? device = null)
    {
        var result = new List<StandardSampleData>();
        var deviceSnapshot = device ?? new DeviceInfoData();
        var projectKind = ProductRegistry.FromKey(project.ProductKind);

        // Any kind other than Reflectance or Transmittance, including an unrecognised key, goes
        // through the gloss converter.
        result.AddRange(project.Standards.Select(item => projectKind switch
        {
            ProductKind.Reflectance => ToReflectanceStandardSample(item, project, deviceSnapshot),
            ProductKind.Transmittance => ToTransmittanceStandardSample(item, project, deviceSnapshot),
            _ => ToGlossStandardSample(item, project, deviceSnapshot)
        }));

        // Type matching trims and ignores case, so " Standard " counts as a standard, while a
        // blank type normalizes to "sample" and does not.
        if (project.ColorimeterData != null)
        {
            result.AddRange(project.ColorimeterData.Measurements
                .Where(item => IsRecordType(item.Type, "standard"))
                .Select(item => ToColorimeterStandardSample(item, project, deviceSnapshot)));
        }

        return result;
    }

    /// <summary>
    /// Mirrors ToStandardSamples for measurement records. Colorimeter entries here are every
    /// measurement whose type is not "standard", including blank types.
    /// </summary>
    public static List<MeasurementRecordData> ToMeasurementRecords(
        ProjectData project,
        DeviceInfoData? device = null)
    {
        var result = new List<MeasurementRecordData>();
        var deviceSnapshot = device ?? new DeviceInfoData();
        var projectKind = ProductRegistry.FromKey(project.ProductKind);

        result.AddRange(project.Measurements.Select(item => projectKind switch
        {
            ProductKind.Reflectance => ToReflectanceMeasurementRecord(item, project, deviceSnapshot),
            ProductKind.Transmittance => ToTransmittanceMeasurementRecord(item, project, deviceSnapshot),
            _ => ToGlossMeasurementRecord(item, project, deviceSnapshot)
        }));

        if (project.ColorimeterData != null)
        {
            result.AddRange(project.ColorimeterData.Measurements
                .Where(item => !IsRecordType(item.Type, "standard"))
                .Select(item => ToColorimeterMeasurementRecord(item, project, deviceSnapshot)));
        }

        // Newest first. Unparseable timestamps become DateTime.MinValue and sink to the end.
        // OrderByDescending is stable, so ties keep their insertion order, with project
        // measurements before colorimeter ones.
        return result
            .OrderByDescending(item => item.MeasuredAt)
            .ToList();
    }

    /// <summary>
    /// A gloss standard carries three GU values and three absolute tolerances keyed angle20,
    /// angle60 and angle85. Standards get no RecordType or result.
    /// </summary>
    public static StandardSampleData ToGlossStandardSample(
        MeasurementData data,
        ProjectData project,
        DeviceInfoData device)
    {
        return new StandardSampleData
        {
            Id = data.Id,
            CloudId = data.CloudId,
            ProductKind = ProductRegistry.ToKey(ProductKind.Gloss),
            Name = data.Name,
            MeasuredAt = ParseTimestamp(data.Timestamp),
            DeviceSnapshot = device,
            Values = CreateGlossValues(data).ToList(),
            Tolerances = CreateGlossTolerances(data).ToList(),
            RawPayload = CreateGlossPayload(data, project)
        };
    }

    /// <summary>
    /// Every gloss record points at the project-level StandardMeasurementId, whichever standard it
    /// was actually compared with.
    /// </summary>
    public static MeasurementRecordData ToGlossMeasurementRecord(
        MeasurementData data,
        ProjectData project,
        DeviceInfoData device)
    {
        return new MeasurementRecordData
        {
            Id = data.Id,
            CloudId = data.CloudId,
            ProductKind = ProductRegistry.ToKey(ProductKind.Gloss),
            Name = data.Name,
            RecordType = NormalizeRecordType(data.Type),
            MeasuredAt = ParseTimestamp(data.Timestamp),
            DeviceSnapshot = device,
            StandardSampleId = project.StandardMeasurementId,
            Values = CreateGlossValues(data).ToList(),
            Result = CreateGlossResult(data),
            RawPayload = CreateGlossPayload(data, project)
        };
    }

    /// <summary>
    /// A standard always exposes only the 60° slot as "reflectance", even when its type is
    /// "opacity". The opacity split applies only to measurement records.
    /// </summary>
    public static StandardSampleData ToReflectanceStandardSample(
        MeasurementData data,
        ProjectData project,
        DeviceInfoData device)
    {
        return new StandardSampleData
        {
            Id = data.Id,
            CloudId = data.CloudId,
            ProductKind = ProductRegistry.ToKey(ProductKind.Reflectance),
            Name = data.Name,
            MeasuredAt = ParseTimestamp(data.Timestamp),
            DeviceSnapshot = device,
            Values = CreateReflectanceStandardValues(data).ToList(),
            Tolerances = CreateReflectanceTolerances(data).ToList(),
            RawPayload = CreateReflectancePayload(data, project)
        };
    }

    /// <summary>
    /// Values and result both branch on whether the type is "opacity", so an opacity record has no
    /// plain "reflectance" value entry, while its payload still keeps one.
    /// </summary>
    public static MeasurementRecordData ToReflectanceMeasurementRecord(
        MeasurementData data,
        ProjectData project,
        DeviceInfoData device)
    {
        return new MeasurementRecordData
        {
            Id = data.Id,
            CloudId = data.CloudId,
            ProductKind = ProductRegistry.ToKey(ProductKind.Reflectance),
            Name = data.Name,
            RecordType = NormalizeRecordType(data.Type),
            MeasuredAt = ParseTimestamp(data.Timestamp),
            DeviceSnapshot = device,
            StandardSampleId = project.StandardMeasurementId,
            Values = CreateReflectanceValues(data).ToList(),
            Result = CreateReflectanceResult(data),
            RawPayload = CreateReflectancePayload(data, project)
        };
    }

    /// <summary>
    /// Shares CreateTransmittanceValues with records. A "standard" type drops the delta entry
    /// there, so standards carry transmittance, raw transmittance and channel.
    /// </summary>
    public static StandardSampleData ToTransmittanceStandardSample(
        MeasurementData data,
        ProjectData project,
        DeviceInfoData device)
    {
        return new StandardSampleData
        {
            Id = data.Id,
            CloudId = data.CloudId,
            ProductKind = ProductRegistry.ToKey(ProductKind.Transmittance),
            Name = data.Name,
            MeasuredAt = ParseTimestamp(data.Timestamp),
            DeviceSnapshot = device,
            Values = CreateTransmittanceValues(data).ToList(),
            Tolerances = CreateTransmittanceTolerances(data).ToList(),
            RawPayload = CreateTransmittancePayload(data, project)
        };
    }

    public static MeasurementRecordData ToTransmittanceMeasurementRecord(
        MeasurementData data,
        ProjectData project,
        DeviceInfoData device)
    {
        return new MeasurementRecordData
        {
            Id = data.Id,
            CloudId = data.CloudId,
            ProductKind = ProductRegistry.ToKey(ProductKind.Transmittance),
            Name = data.Name,
            RecordType = NormalizeRecordType(data.Type),
            MeasuredAt = ParseTimestamp(data.Timestamp),
            DeviceSnapshot = device,
            StandardSampleId = project.StandardMeasurementId,
            Values = CreateTransmittanceValues(data).ToList(),
            Result = CreateTransmittanceResult(data),
            RawPayload = CreateTransmittancePayload(data, project)
        };
    }

    /// <summary>
    /// No CloudId is set for colorimeter samples. The single tolerance rule is keyed by the ΔE
    /// field that matches the project's formula. If the project has no colorimeter data, the
    /// formula passed is null and the tolerance falls back to 1.
    /// </summary>
    public static StandardSampleData ToColorimeterStandardSample(
        ColorimeterMeasurementData data,
        ProjectData project,
        DeviceInfoData device)
    {
        return new StandardSampleData
        {
            Id = data.Id,
            ProductKind = ProductRegistry.ToKey(ProductKind.Colorimeter),
            Name = data.Name,
            MeasuredAt = ParseTimestamp(data.Timestamp),
            DeviceSnapshot = device,
            Values = CreateColorimeterValues(data).ToList(),
            Tolerances =
            [
                new ToleranceRuleData
                {
                    FieldKey = ColorimetryCalculator.GetActiveDeltaEKey(project.ColorimeterData?.Formula),
                    AbsoluteTolerance = project.ColorimeterData?.Tolerance ?? 1d
                }
            ],
            RawPayload = CreateColorimeterPayload(data)
        };
    }

    /// <summary>
    /// The standard link comes from the colorimeter settings, not the project-level
    /// StandardMeasurementId. The result is judged with the project's formula and tolerance.
    /// </summary>
    public static MeasurementRecordData ToColorimeterMeasurementRecord(
        ColorimeterMeasurementData data,
        ProjectData project,
        DeviceInfoData device)
    {
        return new MeasurementRecordData
        {
            Id = data.Id,
            ProductKind = ProductRegistry.ToKey(ProductKind.Colorimeter),
            Name = data.Name,
            RecordType = NormalizeRecordType(data.Type),
            MeasuredAt = ParseTimestamp(data.Timestamp),
            DeviceSnapshot = device,
            StandardSampleId = project.ColorimeterData?.StandardMeasurementId,
            Values = CreateColorimeterValues(data).ToList(),
            Result = CreateColorimeterResult(data, project.ColorimeterData),
            RawPayload = CreateColorimeterPayload(data)
        };
    }

    /// <summary>
    /// Display orders 10, 20 and 30 keep the angles in ascending order. Each value carries its own
    /// per-angle status.
    /// </summary>
    private static IEnumerable<MeasurementValueData> CreateGlossValues(MeasurementData data)
    {
        yield return Number("angle20", "20°", data.Angle20, "GU", "measurement", 10, data.Status20);
        yield return Number("angle60", "60°", data.Angle60, "GU", "measurement", 20, data.Status60);
        yield return Number("angle85", "85°", data.Angle85, "GU", "measurement", 30, data.Status85);
    }

    /// <summary>
    /// One absolute GU tolerance per angle, with the same field keys as the value entries so
    /// consumers can pair them.
    /// </summary>
    private static IEnumerable<ToleranceRuleData> CreateGlossTolerances(MeasurementData data)
    {
        yield return new ToleranceRuleData
        {
            FieldKey = "angle20",
            AbsoluteTolerance = data.Tolerance20,
            Unit = "GU"
        };
        yield return new ToleranceRuleData
        {
            FieldKey = "angle60",
            AbsoluteTolerance = data.Tolerance60,
            Unit = "GU"
        };
        yield return new ToleranceRuleData
        {
            FieldKey = "angle85",
            AbsoluteTolerance = data.Tolerance85,
            Unit = "GU"
        };
    }

    /// <summary>
    /// OverallStatus and Summary are both the raw Status string. Field results reuse the per-angle
    /// tolerance and status but set no Difference.
    /// </summary>
    private static MeasurementResultData CreateGlossResult(MeasurementData data)
    {
        return new MeasurementResultData
        {
            OverallStatus = data.Status,
            Summary = data.Status,
            FieldResults =
            [
                new FieldResultData { FieldKey = "angle20", Tolerance = data.Tolerance20, Status = data.Status20 },
                new FieldResultData { FieldKey = "angle60", Tolerance = data.Tolerance60, Status = data.Status60 },
                new FieldResultData { FieldKey = "angle85", Tolerance = data.Tolerance85, Status = data.Status85 }
            ]
        };
    }

    /// <summary>
    /// The nested indexer initializers write into the TextValues and NumberValues dictionaries the
    /// new payload already holds; they do not replace them.
    /// </summary>
    private static ProductPayloadData CreateGlossPayload(MeasurementData data, ProjectData project)
    {
        return new ProductPayloadData
        {
            TextValues =
            {
                ["legacyType"] = data.Type,
                ["projectId"] = project.Id
            },
            NumberValues =
            {
                ["hazeFactor"] = project.HazeFactor
            }
        };
    }

    /// <summary>
    /// Reflectance lives in the Angle60 slot, with Tolerance60 and Status60 as its tolerance and
    /// status.
    /// </summary>
    private static IEnumerable<MeasurementValueData> CreateReflectanceStandardValues(MeasurementData data)
    {
        yield return Number("reflectance", "0/45", data.Angle60, "%", "measurement", 10, data.Status60);
    }

    /// <summary>
    /// Opacity records hold opacity in Angle60, black-backing reflectance in Angle20 and
    /// white-backing reflectance in Angle85. Only opacity carries a status, the overall one.
    /// </summary>
    private static IEnumerable<MeasurementValueData> CreateReflectanceValues(MeasurementData data)
    {
        if (IsRecordType(data.Type, "opacity"))
        {
            yield return Number("opacity", "Opacity", data.Angle60, "%", "calculated", 20, data.Status);
            yield return Number("blackReflectance", "Black Reflectance", data.Angle20, "%", "raw", 30);
            yield return Number("whiteReflectance", "White Reflectance", data.Angle85, "%", "raw", 40);
            // Ends the sequence so an opacity record does not also get the plain reflectance entry
            // below.
            yield break;
        }

        yield return Number("reflectance", "0/45", data.Angle60, "%", "measurement", 10, data.Status60);
    }

    /// <summary>
    /// A single rule keyed "reflectance", read from the 60° tolerance slot.
    /// </summary>
    private static IEnumerable<ToleranceRuleData> CreateReflectanceTolerances(MeasurementData data)
    {
        yield return new ToleranceRuleData
        {
            FieldKey = "reflectance",
            AbsoluteTolerance = data.Tolerance60,
            Unit = "%"
        };
    }

    private static MeasurementResultData CreateReflectanceResult(MeasurementData data)
    {
        // Opacity results take only the overall status and have no tolerance on the field result.
        if (IsRecordType(data.Type, "opacity"))
        {
            return new MeasurementResultData
            {
                OverallStatus = data.Status,
                Summary = $"opacity={data.Angle60.ToString("0.###", CultureInfo.InvariantCulture)}%",
                FieldResults =
                [
                    new FieldResultData { FieldKey = "opacity", Status = data.Status }
                ]
            };
        }

        // Plain reflectance mirrors one gloss angle: the 60° tolerance and status under the
        // "reflectance" key.
        return new MeasurementResultData
        {
            OverallStatus = data.Status,
            Summary = data.Status,
            FieldResults =
            [
                new FieldResultData { FieldKey = "reflectance", Tolerance = data.Tolerance60, Status = data.Status60 }
            ]
        };
    }

    /// <summary>
    /// Every reflectance payload stores Angle60 as "reflectance". Opacity records add the three
    /// opacity quantities, so "reflectance" and "opacity" hold the same number.
    /// </summary>
    private static ProductPayloadData CreateReflectancePayload(MeasurementData data, ProjectData project)
    {
        var payload = new ProductPayloadData();
        payload.TextValues["legacyType"] = data.Type;
        payload.TextValues["projectId"] = project.Id;
        payload.TextValues["channel"] = "0/45";
        payload.TextValues["storageBridge"] = "legacy-angle-slots";
        payload.NumberValues["reflectance"] = data.Angle60;

        if (IsRecordType(data.Type, "opacity"))
        {
            payload.NumberValues["opacity"] = data.Angle60;
            payload.NumberValues["blackReflectance"] = data.Angle20;
            payload.NumberValues["whiteReflectance"] = data.Angle85;
        }

        return payload;
    }

    /// <summary>
    /// Transmittance is Angle60 with Status60, raw transmittance is Angle20 without a status, and
    /// the delta is Angle85. The delta reuses Status60 because it has no status slot of its own.
    /// </summary>
    private static IEnumerable<MeasurementValueData> CreateTransmittanceValues(MeasurementData data)
    {
        yield return Number("transmittance", "透光率", data.Angle60, "%", "measurement", 10, data.Status60);
        yield return Number("rawTransmittance", "原始透光率", data.Angle20, "%", "raw", 20);
        // Standards are the reference, so they get no delta entry, and display order 30 stays
        // unused for them.
        if (!IsRecordType(data.Type, "standard"))
        {
            yield return Number("deltaTransmittance", "变化值", data.Angle85, "%", "difference", 30, data.Status60);
        }
        // The channel shows as a text value through its display name, while the payload also keeps
        // the normalized channel.
        yield return Text("channel", "通道", TglChannels.ToDisplayName(data.Channel), "channel", 40);
    }

    private static IEnumerable<ToleranceRuleData> CreateTransmittanceTolerances(MeasurementData data)
    {
        yield return new ToleranceRuleData
        {
            FieldKey = "transmittance",
            AbsoluteTolerance = data.Tolerance60,
            Unit = "%"
        };
    }

    /// <summary>
    /// The single field result judges transmittance with the 60° tolerance and status.
    /// </summary>
    private static MeasurementResultData CreateTransmittanceResult(MeasurementData data)
    {
        return new MeasurementResultData
        {
            OverallStatus = data.Status,
            Summary = data.Status,
            FieldResults =
            [
                new FieldResultData
                {
                    FieldKey = "transmittance",
                    Difference = IsRecordType(data.Type, "standard") ? null : data.Angle85,
                    Tolerance = data.Tolerance60,
                    Status = data.Status60
                }
            ]
        };
    }

    /// <summary>
    /// Stores both the normalized channel and its display name, so consumers can match on one and
    /// show the other.
    /// </summary>
    private static ProductPayloadData CreateTransmittancePayload(MeasurementData data, ProjectData project)
    {
        var payload = new ProductPayloadData();
        payload.TextValues["legacyType"] = data.Type;
        payload.TextValues["projectId"] = project.Id;
        payload.TextValues["storageBridge"] = "legacy-angle60-transmittance";
        payload.TextValues["channel"] = TglChannels.Normalize(data.Channel);
        payload.TextValues["channelName"] = TglChannels.ToDisplayName(data.Channel);
        payload.NumberValues["transmittance"] = data.Angle60;
        payload.NumberValues["rawTransmittance"] = data.Angle20;
        if (!IsRecordType(data.Type, "standard"))
        {
            payload.NumberValues["deltaTransmittance"] = data.Angle85;
        }
        return payload;
    }

    /// <summary>
    /// Text entries use orders 5, 82, 84 and 86 so that, sorted by DisplayOrder, the retest note
    /// comes first and the illuminant, observer and formula fall between h (80) and HEX (90). ΔECMC
    /// at 145 sits between ΔE00 and ΔE94.
    /// </summary>
    private static IEnumerable<MeasurementValueData> CreateColorimeterValues(ColorimeterMeasurementData data)
    {
        // A retest count of zero or less gives an empty text, so the entry is always present.
        yield return Text("retest", "Retest", data.RetestCount <= 0 ? "" : $"重测 {data.RetestCount} 次", "meta", 5);
        yield return Text("illuminant", "Illuminant", data.Illuminant, "condition", 82);
        yield return Text("observer", "Observer", data.Observer, "condition", 84);
        yield return Text("formula", "Formula", data.Formula, "condition", 86);
        yield return Number("x", "X", data.X, "", "measurement", 10);
        yield return Number("y", "Y", data.Y, "", "measurement", 20);
        yield return Number("z", "Z", data.Z, "", "measurement", 30);
        yield return Number("l", "L*", data.L, "", "measurement", 40);
        yield return Number("a", "a*", data.A, "", "measurement", 50);
        yield return Number("b", "b*", data.B, "", "measurement", 60);
        yield return Number("c", "C*", data.C, "", "measurement", 70);
        yield return Number("h", "h", data.H, "", "measurement", 80);
        yield return Text("hex", "HEX", data.Hex, "visual", 90);
        yield return Number("deltaL", "ΔL", data.DeltaL, "", "difference", 100);
        yield return Number("deltaA", "Δa", data.DeltaA, "", "difference", 110);
        yield return Number("deltaB", "Δb", data.DeltaB, "", "difference", 120);
        yield return Number("deltaE76", "ΔE76", data.DeltaE76, "", "judgement", 130);
        // Only ΔE00 carries the record status, whichever formula CreateColorimeterResult actually
        // judges with.
        yield return Number("deltaE00", "ΔE00", data.DeltaE00, "", "judgement", 140, data.Status);
        yield return Number("deltaECmc", "ΔECMC", data.DeltaECmc, "", "judgement", 145);
        yield return Number("deltaE94", "ΔE94", data.DeltaE94, "", "judgement", 150);
        // RGB is derived from the hex text rather than stored. A malformed hex yields three zero
        // values instead of leaving the entries out.
        var (red, green, blue) = ParseHexRgb(data.Hex);
        yield return Number("rgbR", "R", red, "", "visual", 160);
        yield return Number("rgbG", "G", green, "", "visual", 170);
        yield return Number("rgbB", "B", blue, "", "visual", 180);
        // Spectrum keys are 1-based with orders from 200: index 0 becomes "spectrum_1" at order
        // 200. These keys match the payload entries.
        for (var index = 0; index < data.Spectrum.Count; index++)
        {
            yield return Number($"spectrum_{index + 1}", $"AS7341-{index + 1}", data.Spectrum[index], "", "spectrum", 200 + index);
        }
    }

    /// <summary>
    /// Accepts null, trims whitespace and any leading '#' characters, then requires exactly six
    /// characters. "#FF8000" gives (255, 128, 0), and "#FFF" gives (0, 0, 0).
    /// </summary>
    private static (int R, int G, int B) ParseHexRgb(string hex)
    {
        var clean = (hex ?? "").Trim().TrimStart('#');
        if (clean.Length != 6)
        {
            return (0, 0, 0);
        }
        return (ParseHexChannel(clean, 0), ParseHexChannel(clean, 1), ParseHexChannel(clean, 2));
    }

    private static int ParseHexChannel(string value, int channel)
    {
        // Channels 0, 1 and 2 read offsets 0, 2 and 4. Each pair parses on its own, so "GG8000"
        // gives (0, 128, 0).
        return int.TryParse(value.Substring(channel * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }

    /// <summary>
    /// The project's formula wins over the measurement's own formula. Its ΔE key picks which stored
    /// difference is reported, and any key other than the three listed falls back to ΔE00.
    /// </summary>
    private static MeasurementResultData CreateColorimeterResult(
        ColorimeterMeasurementData data,
        ColorimeterProjectData? settings)
    {
        var toleranceField = ColorimetryCalculator.GetActiveDeltaEKey(settings?.Formula ?? data.Formula);
        var difference = toleranceField switch
        {
            "deltaE76" => data.DeltaE76,
            "deltaECmc" => data.DeltaECmc,
            "deltaE94" => data.DeltaE94,
            _ => data.DeltaE00
        };
        // A blank status gives an empty summary. Otherwise DeltaE00 1.23456 with status "ok" gives
        // "deltaE00=1.235 ok". Tolerance is null without settings, unlike the standard sample's
        // default of 1.
        return new MeasurementResultData
        {
            OverallStatus = data.Status,
            Summary = string.IsNullOrWhiteSpace(data.Status)
                ? ""
                : $"{toleranceField}={difference.ToString("0.###", CultureInfo.InvariantCulture)} {data.Status}",
            FieldResults =
            [
                new FieldResultData
                {
                    FieldKey = toleranceField,
                    Difference = difference,
                    Tolerance = settings?.Tolerance,
                    Status = data.Status
                }
            ]
        };
    }

    /// <summary>
    /// Fixed descriptor texts label where the values came from. The numbers repeat the measured and
    /// computed fields so the payload stands on its own.
    /// </summary>
    private static ProductPayloadData CreateColorimeterPayload(ColorimeterMeasurementData data)
    {
        var payload = new ProductPayloadData();
        payload.TextValues["legacyType"] = data.Type;
        payload.TextValues["illuminant"] = data.Illuminant;
        payload.TextValues["observer"] = data.Observer;
        payload.TextValues["formula"] = data.Formula;
        payload.TextValues["firmwareValueSource"] = "xyz+spectrum";
        payload.TextValues["computedValueSource"] = "desktop";
        payload.TextValues["storedColorSpaces"] = "xyz,lab,lch,hex,delta";
        payload.TextValues["desktopColorAlgorithmVersion"] = "1";
        payload.TextValues["hex"] = data.Hex;
        payload.NumberValues["x"] = data.X;
        payload.NumberValues["y"] = data.Y;
        payload.NumberValues["z"] = data.Z;
        payload.NumberValues["l"] = data.L;
        payload.NumberValues["a"] = data.A;
        payload.NumberValues["b"] = data.B;
        payload.NumberValues["c"] = data.C;
        payload.NumberValues["h"] = data.H;
        payload.NumberValues["deltaL"] = data.DeltaL;
        payload.NumberValues["deltaA"] = data.DeltaA;
        payload.NumberValues["deltaB"] = data.DeltaB;
        payload.NumberValues["deltaE76"] = data.DeltaE76;
        payload.NumberValues["deltaE00"] = data.DeltaE00;
        payload.NumberValues["deltaECmc"] = data.DeltaECmc;
        payload.NumberValues["deltaE94"] = data.DeltaE94;
        // spectrumCount lets a reader find how many spectrum_n keys follow, numbered from 1.
        payload.NumberValues["spectrumCount"] = data.Spectrum.Count;
        for (var index = 0; index < data.Spectrum.Count; index++)
        {
            payload.NumberValues[$"spectrum_{index + 1}"] = data.Spectrum[index];
        }
        return payload;
    }

    /// <summary>
    /// Builds a numeric entry with no TextValue. The status defaults to empty for fields that are
    /// not judged.
    /// </summary>
    private static MeasurementValueData Number(
        string key,
        string label,
        double value,
        string unit,
        string role,
        int order,
        string status = "")
    {
        return new MeasurementValueData
        {
            Key = key,
            Label = label,
            NumberValue = value,
            Unit = unit,
            Role = role,
            DisplayOrder = order,
            Status = status
        };
    }

    /// <summary>
    /// Builds a text entry with no unit or status set.
    /// </summary>
    private static MeasurementValueData Text(
        string key,
        string label,
        string value,
        string role,
        int order)
    {
        return new MeasurementValueData
        {
            Key = key,
            Label = label,
            TextValue = value,
            Role = role,
            DisplayOrder = order
        };
    }

    /// <summary>
    /// Tries the current culture first, so day/month order follows the user's settings, then falls
    /// back to the invariant culture. AssumeLocal treats strings without an offset as local time.
    /// Null or unparseable input gives DateTime.MinValue.
    /// </summary>
    private static DateTime ParseTimestamp(string timestamp)
    {
        if (DateTime.TryParse(timestamp, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var current))
        {
            return current;
        }
        if (DateTime.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var invariant))
        {
            return invariant;
        }
        return DateTime.MinValue;
    }

    /// <summary>
    /// A blank or null type becomes "sample". Anything else is trimmed with its case kept, so the
    /// stored RecordType may differ in case from the matching done in IsRecordType.
    /// </summary>
    private static string NormalizeRecordType(string type)
    {
        return string.IsNullOrWhiteSpace(type)
            ? "sample"
            : type.Trim();
    }

    /// <summary>
    /// Compares after normalizing, ignoring case. A blank type therefore matches "sample" and never
    /// "standard".
    /// </summary>
    private static bool IsRecordType(string value, string expected)
    {
        return string.Equals(NormalizeRecordType(value), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exact matches only, without trimming, so a dash string padded with spaces is kept as a real
    /// model or serial.
    /// </summary>
    private static bool IsPlaceholder(string value)
    {
        return string.IsNullOrWhiteSpace(value)
               || value == "---"
               || value == "未连接";
    }
}
