/*
 * Holds the product catalogue and the data shapes passed around when devices are probed, measured,
 * calibrated, configured and their frames parsed. ProductRegistry keeps four definitions, for
 * gloss, colorimeter, reflectance and transmittance. Each definition has capability flags, a
 * transport kind and a field schema built from static field arrays through CreateNumberField.
 * Lookups by kind or key fall back to the gloss definition, so callers get a definition instead of
 * null for unknown input. A parse result bundles decoded frames with an optional probe identity,
 * an optional measurement record and an optional error message.
 */
namespace 光泽度Pro.Core.Products;

public sealed record ProductProbeResult(
    ProductKind ProductKind,
    string ProductKey,
    string ModelName,
    string SerialNumber,
    光泽度Pro.Core.Services.DeviceTransportKind TransportKind,
    string TransportId,
    string DisplayName,
    int Confidence,
    string MatchedRule,
    IReadOnlyDictionary<string, string> RawProperties)
{
    /// <summary>
    /// Only the model name and serial number go into the message; the kind, transport, confidence
    /// and raw properties are dropped.
    /// </summary>
    public 光泽度Pro.Core.Messages.DeviceIdentifiedMessage ToDeviceIdentifiedMessage()
        => new(ModelName, SerialNumber);
}

public sealed class MeasureRequest
{
    /// <summary>
    /// Target defaults to "sample", so a request built without setting it still names a target.
    /// Options starts empty rather than null, so callers can add entries directly.
    /// </summary>
    public string Target { get; set; } = "sample";
    public Dictionary<string, string> Options { get; set; } = new();
}

public sealed class CalibrationRequest
{
    /// <summary>
    /// Mode defaults to an empty string rather than null, and Options starts empty.
    /// </summary>
    public string Mode { get; set; } = "";
    public Dictionary<string, string> Options { get; set; } = new();
}

public sealed class SettingsRequest
{
    public string Mode { get; set; } = "";
    public object? Payload { get; set; }
    public Dictionary<string, string> Options { get; set; } = new();
}

/// <summary>
/// Data and Raw default to empty arrays, so readers can check Length without a null check.
/// NativeFrame is typed as object, so any consumer has to cast it to the product's own frame type.
/// </summary>
public sealed class ProductFrameData
{
    public ProductKind ProductKind { get; set; }
    public byte Command { get; set; }
    public string FrameKind { get; set; } = "";
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public byte[] Raw { get; set; } = Array.Empty<byte>();
    public object? NativeFrame { get; set; }
    public Dictionary<string, string> Properties { get; set; } = new();
}

/// <summary>
/// Frames starts empty, and the three other members are nullable. A result can therefore carry
/// frames alone, or frames together with an identity, a measurement or an error.
/// </summary>
public sealed class ProductParseResult
{
    public List<ProductFrameData> Frames { get; set; } = new();
    public ProductProbeResult? DeviceIdentity { get; set; }
    public 光泽度Pro.Core.Qc.MeasurementRecordData? Measurement { get; set; }
    public string? ErrorMessage { get; set; }
}

public static class ProductRegistry
{
    /// <summary>
    /// Returns the backing Definitions array itself, typed as a read-only list.
    /// </summary>
    public static IReadOnlyList<ProductDefinition> All => Definitions;

    /// <summary>
    /// When no definition has the requested kind, this falls back to Definitions[0], the gloss
    /// entry, so it never returns null.
    /// </summary>
    public static ProductDefinition Get(ProductKind kind)
        => Definitions.FirstOrDefault(item => item.Kind == kind) ?? Definitions[0];

    public static ProductKind FromKey(string key)
    {
        // Null, empty or whitespace keys map to Gloss before any lookup.
        if (string.IsNullOrWhiteSpace(key))
        {
            return ProductKind.Gloss;
        }

        // The match ignores case but the key is not trimmed. For example, "Colorimeter" yields
        // Colorimeter, while " colorimeter" and any unknown key fall through to Gloss.
        return Definitions
            .FirstOrDefault(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?.Kind ?? ProductKind.Gloss;
    }

    /// <summary>
    /// Goes through Get, so a kind with no definition yields "gloss".
    /// </summary>
    public static string ToKey(ProductKind kind) => Get(kind).Key;

    /// <summary>
    /// The role argument fills the constructor's role slot, and group is applied through the
    /// initializer. CloudKey always mirrors key, and display and sorting are numeric. Without
    /// optional arguments, a field has no default tolerance, an "absolute" tolerance kind and the
    /// role "measurement".
    /// </summary>
    private static MeasurementFieldDefinition CreateNumberField(
        string key,
        string labelZh,
        string labelEn,
        string unit,
        string group,
        int displayOrder,
        bool isPrimary,
        string format,
        double? defaultTolerance = null,
        string toleranceKind = "absolute",
        string role = "measurement")
        => new(key, labelZh, labelEn, unit, role, displayOrder, isPrimary, true)
        {
            Format = format,
            Group = group,
            DisplayKind = "number",
            ToleranceKind = toleranceKind,
            DefaultTolerance = defaultTolerance,
            CloudKey = key,
            SortMode = "number"
        };

    /// <summary>
    /// Static field initializers run in textual order, so these arrays must stay above Definitions;
    /// placed below it, the schemas would capture null. All three gloss angles are primary,
    /// formatted to one decimal, with a default tolerance of 2.
    /// </summary>
    private static readonly MeasurementFieldDefinition[] GlossFields =
    {
        CreateNumberField("angle20", "20°", "20°", "GU", "gloss", 10, true, "0.0", 2),
        CreateNumberField("angle60", "60°", "60°", "GU", "gloss", 20, true, "0.0", 2),
        CreateNumberField("angle85", "85°", "85°", "GU", "gloss", 30, true, "0.0", 2),
    };

    /// <summary>
    /// Only L*, a*, b*, HEX and ΔE00 are primary. HEX is built directly, with color display, string
    /// sorting and no number format. The four ΔE fields use the "deltaE" tolerance kind with a
    /// default of 1. The display orders leave gaps (92, 94, 96, 145) so that entries can be slotted
    /// between groups.
    /// </summary>
    private static readonly MeasurementFieldDefinition[] ColorimeterFields =
    {
        CreateNumberField("x", "X", "X", "", "xyz", 10, false, "0.000"),
        CreateNumberField("y", "Y", "Y", "", "xyz", 20, false, "0.000"),
        CreateNumberField("z", "Z", "Z", "", "xyz", 30, false, "0.000"),
        CreateNumberField("l", "L*", "L*", "", "lab", 40, true, "0.00"),
        CreateNumberField("a", "a*", "a*", "", "lab", 50, true, "0.00"),
        CreateNumberField("b", "b*", "b*", "", "lab", 60, true, "0.00"),
        CreateNumberField("c", "C*", "C*", "", "lch", 70, false, "0.00"),
        CreateNumberField("h", "h", "h", "", "lch", 80, false, "0.00"),
        new MeasurementFieldDefinition("hex", "HEX", "HEX", "", "visual", 90, true, true)
        {
            Group = "color",
            DisplayKind = "color",
            CloudKey = "hex",
            SortMode = "string"
        },
        CreateNumberField("rgbR", "R", "R", "", "color", 92, false, "0", null, "absolute", "visual"),
        CreateNumberField("rgbG", "G", "G", "", "color", 94, false, "0", null, "absolute", "visual"),
        CreateNumberField("rgbB", "B", "B", "", "color", 96, false, "0", null, "absolute", "visual"),
        CreateNumberField("deltaL", "ΔL", "Delta L", "", "difference", 100, false, "0.00", null, "absolute", "difference"),
        CreateNumberField("deltaA", "Δa", "Delta a", "", "difference", 110, false, "0.00", null, "absolute", "difference"),
        CreateNumberField("deltaB", "Δb", "Delta b", "", "difference", 120, false, "0.00", null, "absolute", "difference"),
        CreateNumberField("deltaE76", "ΔE76", "Delta E76", "", "judgement", 130, false, "0.000", 1, "deltaE", "judgement"),
        CreateNumberField("deltaE00", "ΔE00", "Delta E00", "", "judgement", 140, true, "0.000", 1, "deltaE", "judgement"),
        CreateNumberField("deltaECmc", "ΔECMC", "Delta ECMC", "", "judgement", 145, false, "0.000", 1, "deltaE", "judgement"),
        CreateNumberField("deltaE94", "ΔE94", "Delta E94", "", "judgement", 150, false, "0.000", 1, "deltaE", "judgement"),
        CreateNumberField("spectrum_1", "AS7341-1", "AS7341-1", "", "spectrum", 200, false, "0.000", null, "absolute", "spectrum"),
        CreateNumberField("spectrum_2", "AS7341-2", "AS7341-2", "", "spectrum", 210, false, "0.000", null, "absolute", "spectrum"),
        CreateNumberField("spectrum_3", "AS7341-3", "AS7341-3", "", "spectrum", 220, false, "0.000", null, "absolute", "spectrum"),
        CreateNumberField("spectrum_4", "AS7341-4", "AS7341-4", "", "spectrum", 230, false, "0.000", null, "absolute", "spectrum"),
        CreateNumberField("spectrum_5", "AS7341-5", "AS7341-5", "", "spectrum", 240, false, "0.000", null, "absolute", "spectrum"),
        CreateNumberField("spectrum_6", "AS7341-6", "AS7341-6", "", "spectrum", 250, false, "0.000", null, "absolute", "spectrum"),
        CreateNumberField("spectrum_7", "AS7341-7", "AS7341-7", "", "spectrum", 260, false, "0.000", null, "absolute", "spectrum"),
        CreateNumberField("spectrum_8", "AS7341-8", "AS7341-8", "", "spectrum", 270, false, "0.000", null, "absolute", "spectrum"),
    };

    /// <summary>
    /// Opacity carries the role "calculated", and the black and white reflectances carry "raw".
    /// Only reflectance and opacity are primary, each with a default tolerance of 2.
    /// </summary>
    private static readonly MeasurementFieldDefinition[] ReflectanceFields =
    {
        CreateNumberField("reflectance", "反射率", "Reflectance", "%", "reflectance", 10, true, "0.0", 2),
        CreateNumberField("opacity", "遮盖力", "Opacity", "%", "opacity", 20, true, "0.0", 2, "absolute", "calculated"),
        CreateNumberField("blackReflectance", "黑底反射率", "Black Reflectance", "%", "opacity", 30, false, "0.0", null, "absolute", "raw"),
        CreateNumberField("whiteReflectance", "白底反射率", "White Reflectance", "%", "opacity", 40, false, "0.0", null, "absolute", "raw"),
    };

    /// <summary>
    /// deltaTransmittance uses a three-section format of positive, negative and zero: 2.5 shows as
    /// "+2.5", -0.4 as "-0.4" and 0 as "0.0". The channel field is text with string sorting, so it
    /// sorts by name.
    /// </summary>
    private static readonly MeasurementFieldDefinition[] TransmittanceFields =
    {
        CreateNumberField("transmittance", "透光率", "Transmittance", "%", "transmittance", 10, true, "0.0", 2),
        CreateNumberField("rawTransmittance", "原始透光率", "Raw Transmittance", "%", "transmittance", 20, false, "0.0", null, "absolute", "raw"),
        CreateNumberField("deltaTransmittance", "变化值", "Delta T", "%", "difference", 30, false, "+0.0;-0.0;0.0", null, "absolute", "difference"),
        new MeasurementFieldDefinition("channel", "通道", "Channel", "", "channel", 40, true, true)
        {
            Group = "channel",
            DisplayKind = "text",
            CloudKey = "channel",
            SortMode = "string"
        },
    };

    /// <summary>
    /// Order matters, because Get and FromKey fall back to the first entry, gloss. Every schema
    /// reuses one array for its standard, measurement, history and report lists, so editing an
    /// array changes all four views. Only gloss and colorimeter include Calibration and Settings,
    /// and colorimeter is the one entry without CloudSync.
    /// </summary>
    private static readonly ProductDefinition[] Definitions =
    {
        new(
            ProductKind.Gloss,
            "gloss",
            "光泽度仪",
            "Gloss Meter",
            "光泽",
            "Gloss",
            ProductCapabilities.Measure | ProductCapabilities.History | ProductCapabilities.Standard | ProductCapabilities.Calibration | ProductCapabilities.Settings | ProductCapabilities.Report | ProductCapabilities.Export | ProductCapabilities.CloudSync,
            new ProductFieldSchema
            {
                StandardFields = GlossFields,
                MeasurementFields = GlossFields,
                HistoryColumns = GlossFields,
                ReportFields = GlossFields
            },
            光泽度Pro.Core.Services.DeviceTransportKind.UsbSerial,
            null),
        new(
            ProductKind.Colorimeter,
            "colorimeter",
            "色差仪",
            "Colorimeter",
            "色差",
            "Color",
            ProductCapabilities.Measure | ProductCapabilities.History | ProductCapabilities.Standard | ProductCapabilities.Calibration | ProductCapabilities.Settings | ProductCapabilities.Report | ProductCapabilities.Export,
            new ProductFieldSchema
            {
                StandardFields = ColorimeterFields,
                MeasurementFields = ColorimeterFields,
                HistoryColumns = ColorimeterFields,
                ReportFields = ColorimeterFields
            },
            光泽度Pro.Core.Services.DeviceTransportKind.UsbSerial,
            null),
        new(
            ProductKind.Reflectance,
            "reflectance",
            "反射率仪",
            "Reflectance Meter",
            "反射率",
            "Reflectance",
            ProductCapabilities.Measure | ProductCapabilities.History | ProductCapabilities.Standard | ProductCapabilities.Report | ProductCapabilities.Export | ProductCapabilities.CloudSync,
            new ProductFieldSchema
            {
                StandardFields = ReflectanceFields,
                MeasurementFields = ReflectanceFields,
                HistoryColumns = ReflectanceFields,
                ReportFields = ReflectanceFields
            },
            光泽度Pro.Core.Services.DeviceTransportKind.UsbSerial,
            null),
        new(
            ProductKind.Transmittance,
            "transmittance",
            "透光率仪",
            "Transmittance Meter",
            "透光率",
            "TTA",
            ProductCapabilities.Measure | ProductCapabilities.History | ProductCapabilities.Standard | ProductCapabilities.Report | ProductCapabilities.Export | ProductCapabilities.CloudSync,
            new ProductFieldSchema
            {
                StandardFields = TransmittanceFields,
                MeasurementFields = TransmittanceFields,
                HistoryColumns = TransmittanceFields,
                ReportFields = TransmittanceFields
            },
            光泽度Pro.Core.Services.DeviceTransportKind.UsbSerial,
            null),
    };
}
