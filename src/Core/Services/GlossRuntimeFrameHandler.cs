/*
 * Turns parsed product frames into published gloss readings, device-model announcements and log
 * lines for one product kind. Handle first publishes any device identity. It then sends each
 * frame, by its FrameKind string, to a publisher that reads values from the frame's string
 * property bag; values are parsed with the invariant culture and become zero when missing or
 * unparsable. When the handler is set to Reflectance, the same frames are reduced to one value
 * carried in the 60-degree slot. Raw readings from the last legacy measurement persist between
 * calls so that the next measurement can tell which angles changed, and Reset clears them.
 */
using System.Globalization;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Gloss;

namespace 光泽度Pro.Core.Services;

public sealed class GlossRuntimeFrameHandler : IProductRuntimeFrameHandler
{
    private readonly Action<GlossDataMessage> _publishGlossData;
    private readonly Action<string, string> _publishModel;
    private readonly Action<string> _log;
    private readonly ProductKind _handledKind;
    /// <summary>
    /// Product type and raw counts from the last ESP32 legacy measurement. GetLegacyMeasuredAngles
    /// compares against them and then overwrites them. They are null until the first such frame and
    /// after Reset.
    /// </summary>
    private byte? _lastLegacyMeasureProductType;
    private ushort? _lastLegacyRaw20;
    private ushort? _lastLegacyRaw60;
    private ushort? _lastLegacyRaw85;
    /// <summary>
    /// Angles from the most recent legacy measurement in which any raw count changed. They are
    /// reused when a later measurement changes nothing.
    /// </summary>
    private IReadOnlyCollection<int> _lastLegacyMeasureAngles = Array.Empty<int>();

    public GlossRuntimeFrameHandler(
        Action<GlossDataMessage> publishGlossData,
        Action<string, string> publishModel,
        Action<string> log,
        ProductKind handledKind = ProductKind.Gloss)
    {
        _publishGlossData = publishGlossData;
        _publishModel = publishModel;
        _log = log;
        // Unknown is mapped to Gloss so that TryProcessProductFrame always compares frames against
        // a concrete kind.
        _handledKind = handledKind == ProductKind.Unknown ? ProductKind.Gloss : handledKind;
    }

    public ProductKind Kind => _handledKind;

    public void Handle(ProductParseResult parseResult, byte[] rawBuffer)
    {
        if (parseResult.DeviceIdentity != null)
        {
            // The identity is published even when the same result carries no frames.
            _publishModel(parseResult.DeviceIdentity.ModelName, parseResult.DeviceIdentity.SerialNumber);
        }

        // The parser returned no frame, so the raw bytes are logged as hex and nothing is
        // published.
        if (parseResult.Frames.Count == 0)
        {
            _log("RX buffered/no-frame: " + BitConverter.ToString(rawBuffer));
            return;
        }

        foreach (var frame in parseResult.Frames)
        {
            // False means the frame belongs to another product kind or has an unrecognised
            // FrameKind.
            if (!TryProcessProductFrame(frame))
            {
                _log($"RX product frame skipped product={frame.ProductKind} kind={frame.FrameKind} cmd=0x{frame.Command:X2}");
            }
        }
    }

    public void Reset()
    {
        _lastLegacyMeasureProductType = null;
        _lastLegacyRaw20 = null;
        _lastLegacyRaw60 = null;
        _lastLegacyRaw85 = null;
        _lastLegacyMeasureAngles = Array.Empty<int>();
    }

    private bool TryProcessProductFrame(ProductFrameData frame)
    {
        if (frame.ProductKind != _handledKind)
        {
            return false;
        }

        // A frame with a non-blank error property counts as handled but publishes nothing.
        if (frame.Properties.TryGetValue("error", out var errorMessage) && !string.IsNullOrWhiteSpace(errorMessage))
        {
            return true;
        }

        switch (frame.FrameKind)
        {
            case "gloss.legacy.measure":
                return PublishLegacyMeasurement(frame);
            case "gloss.esp32Legacy.measure":
                return PublishEsp32LegacyMeasurement(frame);
            case "gloss.v3.measure":
                return PublishV3Measurement(frame);
            case "gloss.v3.measureBatch":
                return PublishV3MeasurementBatch(frame);
            // These frame kinds carry no measurement. They are reported as handled so they are not
            // logged as skipped.
            case "gloss.v3.systemParameters":
            case "gloss.esp32Legacy.systemParameters":
            case "gloss.legacy.model":
                return true;
            case "gloss.v3.measureModeAck":
                return true;
            default:
                return false;
        }
    }

    private bool PublishLegacyMeasurement(ProductFrameData frame)
    {
        var gloss20 = GetDouble(frame, "gloss20");
        var gloss60 = GetDouble(frame, "gloss60");
        var gloss85 = GetDouble(frame, "gloss85");
        // Reflectance takes the first nonzero value in the order 60, 20, 85. For example,
        // gloss20=12.5, gloss60=0 and gloss85=40 give 12.5.
        if (_handledKind == ProductKind.Reflectance)
        {
            PublishReflectanceData(FirstNonZero(gloss60, gloss20, gloss85));
            return true;
        }

        PublishGlossData(gloss20, gloss60, gloss85);
        return true;
    }

    private bool PublishEsp32LegacyMeasurement(ProductFrameData frame)
    {
        // Integers are clamped into the byte or ushort range before the cast, so -5 becomes 0 and
        // 70000 becomes 65535 instead of wrapping.
        var productType = (byte)Math.Clamp(GetInt(frame, "productType"), 0, byte.MaxValue);
        var raw20 = (ushort)Math.Clamp(GetInt(frame, "raw20"), 0, ushort.MaxValue);
        var raw60 = (ushort)Math.Clamp(GetInt(frame, "raw60"), 0, ushort.MaxValue);
        var raw85 = (ushort)Math.Clamp(GetInt(frame, "raw85"), 0, ushort.MaxValue);
        var angleMarker = (byte)Math.Clamp(GetInt(frame, "angleMarker"), 0, byte.MaxValue);
        var gloss20 = GetDouble(frame, "gloss20");
        var gloss60 = GetDouble(frame, "gloss60");
        var gloss85 = GetDouble(frame, "gloss85");
        if (_handledKind == ProductKind.Reflectance)
        {
            var reflectance = GetDouble(frame, "reflectance");
            // A missing or zero reflectance property falls back to the first nonzero gloss value.
            if (Math.Abs(reflectance) <= double.Epsilon)
            {
                reflectance = FirstNonZero(gloss60, gloss20, gloss85);
            }

            _log($"Reflectance legacy A0 productType={productType} marker=0x{angleMarker:X2} value={reflectance:F1}%");
            PublishReflectanceData(reflectance);
            return true;
        }

        // An angle marker known to GlossProductMetadata gives the angles directly. Otherwise the
        // angles are inferred from how the raw counts changed since the previous measurement.
        if (!GlossProductMetadata.TryGetMarkedAngles(angleMarker, out var availableAngles))
        {
            availableAngles = GetLegacyMeasuredAngles(productType, raw20, raw60, raw85);
        }

        _log($"Legacy A0 productType={productType} marker=0x{angleMarker:X2} raw=({raw20},{raw60},{raw85}) angles={string.Join("/", availableAngles)}");
        PublishGlossData(gloss20, gloss60, gloss85, availableAngles: availableAngles);
        return true;
    }

    private bool PublishV3Measurement(ProductFrameData frame)
    {
        var gloss20 = GetDouble(frame, "gloss20");
        var gloss60 = GetDouble(frame, "gloss60");
        var gloss85 = GetDouble(frame, "gloss85");
        var angleDegrees = GetInt(frame, "angleDegrees");
        var rawAd = (ushort)Math.Clamp(GetInt(frame, "rawAd"), 0, ushort.MaxValue);
        var gloss = GetDouble(frame, "gloss");
        if (_handledKind == ProductKind.Reflectance)
        {
            var reflectance = GetDouble(frame, "reflectance");
            if (Math.Abs(reflectance) <= double.Epsilon)
            {
                // A zero reflectance falls back to the single-angle gloss value.
                reflectance = gloss;
            }

            _log($"Reflectance V3 measure rawAd={rawAd} value={reflectance:F1}%");
            PublishReflectanceData(reflectance, rawAd);
            return true;
        }

        _log($"V3 measure angle={angleDegrees} rawAd={rawAd} gloss={gloss:F1} publish=({gloss20:F1},{gloss60:F1},{gloss85:F1})");
        // The angle and raw AD value are passed along so the message names the single angle that
        // was measured.
        PublishGlossData(gloss20, gloss60, gloss85, angleDegrees, rawAd);
        return true;
    }

    private bool PublishV3MeasurementBatch(ProductFrameData frame)
    {
        var gloss20 = GetDouble(frame, "gloss20");
        var gloss60 = GetDouble(frame, "gloss60");
        var gloss85 = GetDouble(frame, "gloss85");
        // The angles arrive as slash-separated text, such as "20/60".
        var availableAngles = ParseAngles(GetText(frame, "availableAngles"));
        if (_handledKind == ProductKind.Reflectance)
        {
            PublishReflectanceData(FirstNonZero(gloss60, gloss20, gloss85));
            return true;
        }

        _log($"V3 measure batch angles={string.Join("/", availableAngles)} publish=({gloss20:F1},{gloss60:F1},{gloss85:F1})");
        PublishGlossData(gloss20, gloss60, gloss85, availableAngles: availableAngles);
        return true;
    }

    private void PublishGlossData(
        double gloss20,
        double gloss60,
        double gloss85,
        int? angleDegrees = null,
        ushort? rawAd = null,
        IEnumerable<int>? availableAngles = null)
    {
        _publishGlossData(new GlossDataMessage(gloss20, gloss60, gloss85, angleDegrees, rawAd, availableAngles));
    }

    private void PublishReflectanceData(double reflectance, ushort? rawAd = null)
    {
        // Reflectance goes in the 60-degree field with 20 and 85 set to zero, and with 60 as both
        // the measured angle and the only available angle.
        _publishGlossData(new GlossDataMessage(0, reflectance, 0, 60, rawAd, new[] { 60 }));
    }

    private static double FirstNonZero(params double[] values)
    {
        // Returns the first value whose magnitude exceeds double.Epsilon. It returns 0 (the
        // default) when every value is zero or none are given.
        return values.FirstOrDefault(value => Math.Abs(value) > double.Epsilon);
    }

    /// <summary>
    /// Only when the previous frame had the same productType can an angle count as changed: the
    /// product must support it and its raw count must differ from the stored count. Example:
    /// previous raw=(100,200,300) and now (100,250,300) on a three-angle product gives [60]. With
    /// no change, the result is the last changed set, then the product's angle list, then the
    /// angles whose raw count is nonzero.
    /// </summary>
    private IReadOnlyCollection<int> GetLegacyMeasuredAngles(byte productType, ushort raw20, ushort raw60, ushort raw85)
    {
        var productAngles = GlossProductMetadata.GetAnglesForProductType(productType);
        var changedAngles = new List<int>(3);
        var isRepeatMeasurement = _lastLegacyMeasureProductType.HasValue && _lastLegacyMeasureProductType.Value == productType;
        if (isRepeatMeasurement)
        {
            if (productAngles.Contains(20) && _lastLegacyRaw20.HasValue && _lastLegacyRaw20.Value != raw20)
            {
                changedAngles.Add(20);
            }

            if (productAngles.Contains(60) && _lastLegacyRaw60.HasValue && _lastLegacyRaw60.Value != raw60)
            {
                changedAngles.Add(60);
            }

            if (productAngles.Contains(85) && _lastLegacyRaw85.HasValue && _lastLegacyRaw85.Value != raw85)
            {
                changedAngles.Add(85);
            }
        }

        // The values are stored after the comparison, so the next call compares against this
        // measurement even when nothing changed.
        _lastLegacyMeasureProductType = productType;
        _lastLegacyRaw20 = raw20;
        _lastLegacyRaw60 = raw60;
        _lastLegacyRaw85 = raw85;

        if (changedAngles.Count > 0)
        {
            _lastLegacyMeasureAngles = changedAngles.ToArray();
            return _lastLegacyMeasureAngles;
        }

        // Without a detected change, the last changed set is returned, whatever product type it
        // came from.
        if (_lastLegacyMeasureAngles.Count > 0)
        {
            return _lastLegacyMeasureAngles;
        }

        if (productAngles.Count > 0)
        {
            return productAngles;
        }

        return InferNonZeroAngles(raw20, raw60, raw85);
    }

    private static string GetText(ProductFrameData frame, string key)
    {
        return frame.Properties.TryGetValue(key, out var value) ? value : string.Empty;
    }

    private static int GetInt(ProductFrameData frame, string key)
    {
        // A missing or non-integer value gives 0.
        return int.TryParse(GetText(frame, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    private static double GetDouble(ProductFrameData frame, string key)
    {
        // Parsing uses the invariant culture: "12.5" gives 12.5, while "12,5" fails and gives 0.
        return double.TryParse(GetText(frame, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    private static IReadOnlyCollection<int> ParseAngles(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<int>();
        }

        // Example: "20/ 60/60/45/x" becomes 20, 60, 60, 45, 0. Only 20 and 60 are kept, and
        // de-duplication yields [20, 60].
        return value.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var angle) ? angle : 0)
            .Where(angle => angle is 20 or 60 or 85)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Angles are listed in the order 20, 60, 85, and only for raw counts above zero.
    /// </summary>
    private static IReadOnlyCollection<int> InferNonZeroAngles(ushort raw20, ushort raw60, ushort raw85)
    {
        var angles = new List<int>(3);
        if (raw20 > 0)
        {
            angles.Add(20);
        }

        if (raw60 > 0)
        {
            angles.Add(60);
        }

        if (raw85 > 0)
        {
            angles.Add(85);
        }

        return angles;
    }
}
