/*
 * Turns raw serial bytes from gloss meters into product frames, device identities and measurement
 * records, and builds the few outgoing commands it supports. Parse passes the bytes to the base
 * class's ReceiveData, which yields protocol frames. Each frame is labelled by protocol and
 * command byte, then decoded into string properties by a layout-specific helper. TryBuildIdentity
 * and TryBuildMeasurement then read those properties back. The properties dictionary is the only
 * link between decoding and record building, so key names must match on both sides. Reset clears
 * the base receive buffer so later input starts afresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Protocols;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Core.Products.Gloss;

public sealed class GlossProtocolAdapter : DeviceProtocolBase, IProductProtocol
{
    /// <summary>
    /// The A0, A2 and D1 values are matched only for the legacy protocols, and 01, 02, 31 and 33
    /// only for Esp32V3AA55 frames. 0xA0 is used by both legacy protocols with different payload
    /// layouts, so ResolveFrameKind checks the protocol before the command.
    /// </summary>
    private const byte CmdLegacyGlossDataUpload = 0xA0;
    private const byte CmdLegacyModelData = 0xA2;
    private const byte CmdLegacyReadParameters = 0xD1;
    private const byte CmdV3Measure = 0x01;
    private const byte CmdV3MeasureBatch = 0x02;
    private const byte CmdV3ReadSystemParameters = 0x31;
    private const byte CmdV3MeasureModeAck = 0x33;

    /// <summary>
    /// Frame kind strings are stored on each ProductFrameData and drive the switch in
    /// AddSemanticProperties. A frame with an unlisted command gets the protocol name instead and
    /// so receives no decoded properties.
    /// </summary>
    public const string FrameKindLegacyMeasurement = "gloss.legacy.measure";
    public const string FrameKindLegacyModel = "gloss.legacy.model";
    public const string FrameKindEsp32LegacyMeasurement = "gloss.esp32Legacy.measure";
    public const string FrameKindEsp32LegacySystemParameters = "gloss.esp32Legacy.systemParameters";
    public const string FrameKindV3Measurement = "gloss.v3.measure";
    public const string FrameKindV3MeasurementBatch = "gloss.v3.measureBatch";
    public const string FrameKindV3SystemParameters = "gloss.v3.systemParameters";
    public const string FrameKindV3MeasureModeAck = "gloss.v3.measureModeAck";

    /// <summary>
    /// Product kind stamped on every new frame; ApplyDeviceProfileProperties may replace it per
    /// frame when the product type byte matches a registered profile.
    /// </summary>
    private readonly ProductKind _defaultProductKind;

    public GlossProtocolAdapter(ProductKind defaultProductKind = ProductKind.Gloss)
    {
        // Unknown is replaced by Gloss so a frame never starts with an unknown kind.
        _defaultProductKind = defaultProductKind == ProductKind.Unknown
            ? ProductKind.Gloss
            : defaultProductKind;
    }

    /// <summary>
    /// The handshake asks for V3 system parameters, whose reply (command 0x31) is decoded into
    /// identity properties and gets the highest probe confidence.
    /// </summary>
    public byte[] BuildHandshakeCommand()
    {
        return PackEsp32V3Frame(CmdV3ReadSystemParameters);
    }

    /// <summary>
    /// The request is ignored: every measure request sends the same bare V3 measure command.
    /// </summary>
    public byte[] BuildMeasureCommand(MeasureRequest request)
    {
        return PackEsp32V3Frame(CmdV3Measure);
    }

    /// <summary>
    /// Calibration and settings commands are not built by this adapter; callers get
    /// NotSupportedException.
    /// </summary>
    public byte[] BuildCalibrationCommand(CalibrationRequest request)
    {
        throw new NotSupportedException("Gloss calibration commands are still routed through existing device-specific actions.");
    }

    public byte[] BuildSettingsCommand(SettingsRequest request)
    {
        throw new NotSupportedException("Gloss settings commands are still routed through existing device-specific actions.");
    }

    /// <summary>
    /// All frames found are returned. When one chunk holds several identity or measurement frames,
    /// only the last of each survives in DeviceIdentity and Measurement, because each match
    /// overwrites the previous one.
    /// </summary>
    public ProductParseResult Parse(ReadOnlySpan<byte> data)
    {
        var result = new ProductParseResult();
        // ReceiveData takes an array, so the span is copied first.
        foreach (var frame in ReceiveData(data.ToArray()))
        {
            var productFrame = ToProductFrame(frame);
            result.Frames.Add(productFrame);

            // Identity and measurement are tried independently. An ESP32 legacy measurement frame
            // whose product type matches a profile yields both, because the profile sets
            // modelName.
            if (TryBuildIdentity(productFrame, out var identity))
            {
                result.DeviceIdentity = identity;
            }

            if (TryBuildMeasurement(productFrame, out var measurement))
            {
                result.Measurement = measurement;
            }
        }

        return result;
    }

    /// <summary>
    /// Drops any bytes buffered by the base class so the next Parse starts from an empty buffer.
    /// </summary>
    public void Reset()
    {
        ClearReceiveBuffer();
    }

    private ProductFrameData ToProductFrame(ProtocolFrame frame)
    {
        // Raw and Data both point at frame.Data, the same array instance.
        var productFrame = new ProductFrameData
        {
            ProductKind = _defaultProductKind,
            FrameKind = ResolveFrameKind(frame),
            Command = frame.Cmd,
            Data = frame.Data,
            Raw = frame.Data
        };

        // TryBuildIdentity reads this key by indexer without a check, relying on this
        // unconditional assignment.
        productFrame.Properties["protocol"] = frame.Protocol.ToString();
        AddSemanticProperties(productFrame, frame);
        return productFrame;
    }

    /// <summary>
    /// Maps protocol plus command byte to a frame kind; any command not listed falls back to the
    /// protocol's enum name.
    /// </summary>
    private static string ResolveFrameKind(ProtocolFrame frame)
    {
        if (frame.Protocol == DeviceFrameProtocol.Esp32V3AA55)
        {
            return frame.Cmd switch
            {
                CmdV3Measure => FrameKindV3Measurement,
                CmdV3MeasureBatch => FrameKindV3MeasurementBatch,
                CmdV3ReadSystemParameters => FrameKindV3SystemParameters,
                CmdV3MeasureModeAck => FrameKindV3MeasureModeAck,
                _ => frame.Protocol.ToString()
            };
        }

        if (frame.Protocol == DeviceFrameProtocol.Esp32LegacyAA)
        {
            return frame.Cmd switch
            {
                CmdLegacyGlossDataUpload => FrameKindEsp32LegacyMeasurement,
                CmdLegacyReadParameters => FrameKindEsp32LegacySystemParameters,
                _ => frame.Protocol.ToString()
            };
        }

        // Any protocol other than the two ESP32 ones is treated as the oldest layout, where 0xA0
        // is a measurement and 0xA2 a model string.
        return frame.Cmd switch
        {
            CmdLegacyGlossDataUpload => FrameKindLegacyMeasurement,
            CmdLegacyModelData => FrameKindLegacyModel,
            _ => frame.Protocol.ToString()
        };
    }

    /// <summary>
    /// Measure-mode acknowledgements and fallback kinds match no case and keep only the protocol
    /// property.
    /// </summary>
    private static void AddSemanticProperties(ProductFrameData productFrame, ProtocolFrame frame)
    {
        switch (productFrame.FrameKind)
        {
            case FrameKindLegacyMeasurement:
                AddLegacyMeasurementProperties(productFrame, frame.Data);
                break;
            case FrameKindLegacyModel:
                AddLegacyModelProperties(productFrame, frame.Data);
                break;
            case FrameKindEsp32LegacyMeasurement:
                AddEsp32LegacyMeasurementProperties(productFrame, frame.Data);
                break;
            case FrameKindEsp32LegacySystemParameters:
                AddEsp32LegacySystemParameterProperties(productFrame, frame.Data);
                break;
            case FrameKindV3Measurement:
                AddV3MeasurementProperties(productFrame, frame.Data);
                break;
            case FrameKindV3MeasurementBatch:
                AddV3MeasurementBatchProperties(productFrame, frame.Data);
                break;
            case FrameKindV3SystemParameters:
                AddV3SystemParameterProperties(productFrame, frame.Data);
                break;
        }
    }

    /// <summary>
    /// Payload layout: byte 0 is the status flag, bytes 1-2 the raw 60° value, bytes 3-4 the raw
    /// 20° value and optional bytes 5-6 the raw 85° value, all little-endian; 60° comes before 20°.
    /// </summary>
    private static void AddLegacyMeasurementProperties(ProductFrameData frame, byte[] data)
    {
        if (data.Length < 5)
        {
            frame.Properties["error"] = "Legacy gloss data is too short.";
            return;
        }

        var raw60 = ReadUInt16LittleEndian(data, 1);
        var raw20 = ReadUInt16LittleEndian(data, 3);
        // With five or six bytes the 85° reading is absent and reported as 0. Example: bytes 00 58
        // 02 E8 03 give raw60 600 and raw20 1000, so gloss60 is 60 and gloss20 is 100.
        var raw85 = data.Length >= 7 ? ReadUInt16LittleEndian(data, 5) : (ushort)0;
        AddGlossValues(frame, raw20, raw60, raw85);
        frame.Properties["statusFlag"] = data[0].ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The whole payload is the model name with trailing NULs and spaces trimmed. A non-blank
    /// result makes TryBuildIdentity report a device; an empty payload does not.
    /// </summary>
    private static void AddLegacyModelProperties(ProductFrameData frame, byte[] data)
    {
        var model = System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0', ' ');
        frame.Properties["modelName"] = model;
        frame.Properties["displayName"] = model;
    }

    /// <summary>
    /// Layout: byte 0 is the product type and byte 1 the status flag. Little-endian raw 20°, 60°
    /// and 85° values sit at bytes 2, 4 and 6, and an optional angle marker at byte 8 defaults to
    /// 0.
    /// </summary>
    private static void AddEsp32LegacyMeasurementProperties(ProductFrameData frame, byte[] data)
    {
        if (data.Length < 8)
        {
            frame.Properties["error"] = "ESP32 legacy gloss data is too short.";
            return;
        }

        var productType = data[0];
        var statusFlag = data[1];
        var raw20 = ReadUInt16LittleEndian(data, 2);
        var raw60 = ReadUInt16LittleEndian(data, 4);
        var raw85 = ReadUInt16LittleEndian(data, 6);
        var angleMarker = data.Length > 8 ? data[8] : (byte)0;
        AddGlossValues(frame, raw20, raw60, raw85);
        frame.Properties["productType"] = productType.ToString(CultureInfo.InvariantCulture);
        frame.Properties["statusFlag"] = statusFlag.ToString(CultureInfo.InvariantCulture);
        frame.Properties["angleMarker"] = angleMarker.ToString(CultureInfo.InvariantCulture);
        frame.Properties["raw20"] = raw20.ToString(CultureInfo.InvariantCulture);
        frame.Properties["raw60"] = raw60.ToString(CultureInfo.InvariantCulture);
        frame.Properties["raw85"] = raw85.ToString(CultureInfo.InvariantCulture);
        // supportedAngles comes from the product type, while availableAngles is only added when
        // the marker byte maps to a known angle set.
        frame.Properties["supportedAngles"] = string.Join("/", GlossProductMetadata.GetAnglesForProductType(productType));
        // When the product type matches a registered profile, this overwrites the frame's product
        // kind and model name, which also lets TryBuildIdentity build an identity from a
        // measurement frame.
        ApplyDeviceProfileProperties(frame, productType);
        if (GlossProductMetadata.TryGetMarkedAngles(angleMarker, out var markedAngles))
        {
            frame.Properties["availableAngles"] = string.Join("/", markedAngles);
        }
    }

    /// <summary>
    /// Needs at least 41 bytes: the serial number is at 0-15, the model at 24-39 and the product
    /// type at 40; bytes 16-23 are not read.
    /// </summary>
    private static void AddEsp32LegacySystemParameterProperties(ProductFrameData frame, byte[] data)
    {
        if (data.Length < 41)
        {
            frame.Properties["error"] = "ESP32 legacy system parameters are too short.";
            return;
        }

        var serialNumber = ReadAscii(data, 0, 16);
        var model = ReadAscii(data, 24, 16);
        var productType = data[40];
        // A blank model string falls back to the name GlossProductMetadata gives for the product
        // type.
        if (string.IsNullOrWhiteSpace(model))
        {
            model = GlossProductMetadata.GetModelName(productType);
        }

        AddIdentityProperties(frame, model, serialNumber, productType, "ESP32 legacy AA system parameters");
    }

    /// <summary>
    /// V3 values are big-endian: raw AD at bytes 0-1, gloss times ten at 2-3 and the angle index at
    /// byte 6; bytes 4-5 are not read. Example: 03 E8 at bytes 2-3 gives rawGloss 1000 and gloss
    /// 100.
    /// </summary>
    private static void AddV3MeasurementProperties(ProductFrameData frame, byte[] data)
    {
        if (data.Length < 7)
        {
            frame.Properties["error"] = "ESP32 V3 measurement data is too short.";
            return;
        }

        var rawAd = ReadUInt16BigEndian(data, 0);
        var rawGloss = ReadUInt16BigEndian(data, 2);
        var gloss = rawGloss / 10d;
        var angleDegrees = GlossProductMetadata.AngleIndexToDegree(data[6]);
        frame.Properties["rawAd"] = rawAd.ToString(CultureInfo.InvariantCulture);
        frame.Properties["rawGloss"] = rawGloss.ToString(CultureInfo.InvariantCulture);
        frame.Properties["angleDegrees"] = angleDegrees.ToString(CultureInfo.InvariantCulture);
        frame.Properties["availableAngles"] = angleDegrees.ToString(CultureInfo.InvariantCulture);
        frame.Properties["gloss"] = FormatNumber(gloss);
        // The reading goes into the slot for its angle and the other two are 0, so
        // TryBuildMeasurement still emits all three angles.
        frame.Properties["gloss20"] = FormatNumber(angleDegrees == 20 ? gloss : 0);
        frame.Properties["gloss60"] = FormatNumber(angleDegrees == 60 ? gloss : 0);
        frame.Properties["gloss85"] = FormatNumber(angleDegrees == 85 ? gloss : 0);
        // No device profile is applied to this frame kind, so this branch runs only when the
        // adapter was constructed with Reflectance as its default kind.
        if (frame.ProductKind == ProductKind.Reflectance)
        {
            frame.Properties["reflectance"] = FormatNumber(gloss);
            frame.Properties["availableChannels"] = "0/45°";
            frame.Properties["unit"] = "%";
        }
    }

    /// <summary>
    /// Byte 0 is an item count, clamped to at most 3, followed by 3-byte items: an angle index,
    /// then big-endian gloss times ten.
    /// </summary>
    private static void AddV3MeasurementBatchProperties(ProductFrameData frame, byte[] data)
    {
        if (data.Length < 4)
        {
            frame.Properties["error"] = "ESP32 V3 batch measurement data is too short.";
            return;
        }

        var count = Math.Clamp(data[0], (byte)0, (byte)3);
        // A count of 0, or fewer bytes than 1 + 3 × count, is rejected. For example, a count byte
        // of 5 is clamped to 3 and then needs at least 10 bytes.
        if (count == 0 || data.Length < 1 + count * 3)
        {
            frame.Properties["error"] = "ESP32 V3 batch measurement data format is invalid.";
            return;
        }

        var gloss20 = 0d;
        var gloss60 = 0d;
        var gloss85 = 0d;
        var angles = new List<int>(count);

        for (var item = 0; item < count; item++)
        {
            var offset = 1 + item * 3;
            var angle = GlossProductMetadata.AngleIndexToDegree(data[offset]);
            var gloss = ReadUInt16BigEndian(data, offset + 1) / 10d;
            // Any angle other than 20 or 85 is filed under 60, including unrecognised indexes. A
            // repeated angle overwrites the earlier value but is listed once in availableAngles.
            switch (angle)
            {
                case 20:
                    gloss20 = gloss;
                    break;
                case 85:
                    gloss85 = gloss;
                    break;
                default:
                    angle = 60;
                    gloss60 = gloss;
                    break;
            }

            if (!angles.Contains(angle))
            {
                angles.Add(angle);
            }
        }

        frame.Properties["count"] = count.ToString(CultureInfo.InvariantCulture);
        frame.Properties["availableAngles"] = string.Join("/", angles);
        frame.Properties["gloss20"] = FormatNumber(gloss20);
        frame.Properties["gloss60"] = FormatNumber(gloss60);
        frame.Properties["gloss85"] = FormatNumber(gloss85);
    }

    /// <summary>
    /// Needs at least 31 bytes: the product type is at byte 5, the serial number at 6-15 and the
    /// model at 16-30; bytes 0-4 are not read.
    /// </summary>
    private static void AddV3SystemParameterProperties(ProductFrameData frame, byte[] data)
    {
        if (data.Length < 31)
        {
            frame.Properties["error"] = "ESP32 V3 system parameters are too short.";
            return;
        }

        var productType = data[5];
        var serialNumber = ReadAscii(data, 6, 10);
        var model = ReadAscii(data, 16, 15);
        if (string.IsNullOrWhiteSpace(model))
        {
            model = GlossProductMetadata.GetModelName(productType);
        }

        AddIdentityProperties(frame, model, serialNumber, productType, "ESP32 V3 AA55 system parameters");
    }

    /// <summary>
    /// displayName is model-serial, or just the model when the serial is blank; the profile step
    /// afterwards may replace modelName and displayName.
    /// </summary>
    private static void AddIdentityProperties(ProductFrameData frame, string model, string serialNumber, byte productType, string matchedRule)
    {
        frame.Properties["modelName"] = model;
        frame.Properties["serialNumber"] = serialNumber;
        frame.Properties["displayName"] = string.IsNullOrWhiteSpace(serialNumber) ? model : $"{model}-{serialNumber}";
        frame.Properties["productType"] = productType.ToString(CultureInfo.InvariantCulture);
        frame.Properties["matchedRule"] = matchedRule;
        frame.Properties["supportedAngles"] = string.Join("/", GlossProductMetadata.GetAnglesForProductType(productType));
        // Called last so the serial number is already stored, since ApplyDeviceProfileProperties
        // reads it to rebuild displayName.
        ApplyDeviceProfileProperties(frame, productType);
    }

    /// <summary>
    /// A product type with no registered profile leaves the frame's kind and properties unchanged.
    /// </summary>
    private static void ApplyDeviceProfileProperties(ProductFrameData frame, byte productType)
    {
        var profile = ProductDeviceProfileRegistry.GetByProductType(productType);
        if (profile == null)
        {
            return;
        }

        frame.ProductKind = profile.ProductKind;
        // The serial is taken from properties written earlier. Measurement frames carry none, so
        // their displayName becomes the profile model name alone.
        var serialNumber = frame.Properties.TryGetValue("serialNumber", out var currentSerial)
            ? currentSerial
            : "";
        frame.Properties["modelName"] = profile.ModelName;
        frame.Properties["displayName"] = string.IsNullOrWhiteSpace(serialNumber)
            ? profile.ModelName
            : $"{profile.ModelName}-{serialNumber}";
        frame.Properties["unit"] = profile.Unit;
        frame.Properties["availableChannels"] = string.Join("/", profile.Channels);
        frame.Properties["range"] = profile.Range;
        frame.Properties["supportsOpacity"] = profile.SupportsOpacity ? "true" : "false";
    }

    /// <summary>
    /// Raw values are tenths of a gloss unit: raw 1234 becomes 123.4.
    /// </summary>
    private static void AddGlossValues(ProductFrameData frame, ushort raw20, ushort raw60, ushort raw85)
    {
        frame.Properties["raw20"] = raw20.ToString(CultureInfo.InvariantCulture);
        frame.Properties["raw60"] = raw60.ToString(CultureInfo.InvariantCulture);
        frame.Properties["raw85"] = raw85.ToString(CultureInfo.InvariantCulture);
        frame.Properties["gloss20"] = FormatNumber(raw20 / 10d);
        frame.Properties["gloss60"] = FormatNumber(raw60 / 10d);
        frame.Properties["gloss85"] = FormatNumber(raw85 / 10d);
    }

    /// <summary>
    /// Any frame whose properties contain a non-blank modelName yields an identity, whether it came
    /// from a system-parameter, model or measurement frame. Missing optional properties become
    /// empty strings.
    /// </summary>
    private static bool TryBuildIdentity(ProductFrameData frame, out ProductProbeResult? identity)
    {
        identity = null;
        if (!frame.Properties.TryGetValue("modelName", out var model) || string.IsNullOrWhiteSpace(model))
        {
            return false;
        }

        var serialNumber = frame.Properties.TryGetValue("serialNumber", out var currentSerial)
            ? currentSerial
            : "";
        // A stored non-blank displayName wins; otherwise it is rebuilt as model-serial, or model
        // alone.
        var displayName = frame.Properties.TryGetValue("displayName", out var currentDisplayName) && !string.IsNullOrWhiteSpace(currentDisplayName)
            ? currentDisplayName
            : string.IsNullOrWhiteSpace(serialNumber) ? model : $"{model}-{serialNumber}";
        var matchedRule = frame.Properties.TryGetValue("matchedRule", out var currentRule)
            ? currentRule
            : frame.FrameKind;
        var productType = frame.Properties.TryGetValue("productType", out var currentProductType)
            ? currentProductType
            : "";
        var angles = frame.Properties.TryGetValue("supportedAngles", out var currentAngles)
            ? currentAngles
            : "";
        var channels = frame.Properties.TryGetValue("availableChannels", out var currentChannels)
            ? currentChannels
            : "";
        var unit = frame.Properties.TryGetValue("unit", out var currentUnit) ? currentUnit : "";
        var range = frame.Properties.TryGetValue("range", out var currentRange) ? currentRange : "";
        var supportsOpacity = frame.Properties.TryGetValue("supportsOpacity", out var currentOpacity)
            ? currentOpacity
            : "";
        // An Unknown kind is reported as Gloss, matching the constructor's default.
        var productKind = frame.ProductKind == ProductKind.Unknown ? ProductKind.Gloss : frame.ProductKind;
        // Transport is fixed to USB serial with an empty second string. Confidence is 95 for V3
        // system-parameter frames and 85 for every other source.
        identity = new ProductProbeResult(
            productKind,
            ProductRegistry.ToKey(productKind),
            model,
            serialNumber,
            Services.DeviceTransportKind.UsbSerial,
            "",
            displayName,
            frame.FrameKind == FrameKindV3SystemParameters ? 95 : 85,
            matchedRule,
            new Dictionary<string, string>
            {
                ["productType"] = productType,
                ["angles"] = angles,
                ["channels"] = channels,
                ["unit"] = unit,
                ["range"] = range,
                ["supportsOpacity"] = supportsOpacity,
                ["protocol"] = frame.Properties["protocol"]
            });
        return true;
    }

    /// <summary>
    /// Reflectance frames go to their own builder. Every other kind yields a gloss record whenever
    /// any of the three gloss keys exists, which excludes identity-only and error frames.
    /// </summary>
    private static bool TryBuildMeasurement(ProductFrameData frame, out MeasurementRecordData? measurement)
    {
        measurement = null;
        if (frame.ProductKind == ProductKind.Reflectance)
        {
            return TryBuildReflectanceMeasurement(frame, out measurement);
        }

        // TryGetValue leaves gloss20 null when the key is missing, hence the ?? fallback. The 60°
        // and 85° values are looked up again because the short-circuited out variables are not
        // definitely assigned.
        if (!frame.Properties.TryGetValue("gloss20", out var gloss20) &&
            !frame.Properties.TryGetValue("gloss60", out var gloss60) &&
            !frame.Properties.TryGetValue("gloss85", out var gloss85))
        {
            return false;
        }

        // The record kind is always Gloss here, even if a device profile set another
        // non-reflectance kind. MeasuredAt is the local time of parsing.
        measurement = new MeasurementRecordData
        {
            ProductKind = ProductRegistry.ToKey(ProductKind.Gloss),
            RecordType = "sample",
            MeasuredAt = DateTime.Now,
            Values =
            {
                CreateValue("angle20", "20°", gloss20 ?? "0"),
                CreateValue("angle60", "60°", frame.Properties.TryGetValue("gloss60", out var g60) ? g60 : "0"),
                CreateValue("angle85", "85°", frame.Properties.TryGetValue("gloss85", out var g85) ? g85 : "0")
            }
        };

        return true;
    }

    /// <summary>
    /// Value precedence is reflectance, then gloss, then the first non-zero of gloss60, gloss20 and
    /// gloss85; if none is found, no record is produced.
    /// </summary>
    private static bool TryBuildReflectanceMeasurement(ProductFrameData frame, out MeasurementRecordData? measurement)
    {
        measurement = null;
        var reflectance = frame.Properties.TryGetValue("reflectance", out var exact)
            ? exact
            : frame.Properties.TryGetValue("gloss", out var gloss)
                ? gloss
                : FirstNonZero(frame, "gloss60", "gloss20", "gloss85");
        if (string.IsNullOrWhiteSpace(reflectance))
        {
            return false;
        }

        // An unparsable string leaves number at 0, so the record still appears with 0%.
        _ = double.TryParse(reflectance, NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
        measurement = new MeasurementRecordData
        {
            ProductKind = ProductRegistry.ToKey(ProductKind.Reflectance),
            RecordType = "sample",
            MeasuredAt = DateTime.Now,
            Values =
            {
                new MeasurementValueData
                {
                    Key = "reflectance",
                    Label = "0/45°",
                    NumberValue = number,
                    Unit = "%",
                    Role = "measurement",
                    DisplayOrder = 10
                }
            }
        };
        return true;
    }

    /// <summary>
    /// Returns the first listed value that parses and exceeds double.Epsilon in magnitude, else an
    /// empty string. For example, gloss60 "0" and gloss20 "12.5" return "12.5".
    /// </summary>
    private static string FirstNonZero(ProductFrameData frame, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (frame.Properties.TryGetValue(key, out var value) &&
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) &&
                Math.Abs(number) > double.Epsilon)
            {
                return value;
            }
        }

        return "";
    }

    /// <summary>
    /// Unparsable text becomes 0. Display order puts 20° at 10, 60° at 20 and any other key at 30.
    /// </summary>
    private static MeasurementValueData CreateValue(string key, string label, string raw)
    {
        _ = double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
        return new MeasurementValueData
        {
            Key = key,
            Label = label,
            NumberValue = number,
            Unit = "GU",
            Role = "measurement",
            DisplayOrder = key switch
            {
                "angle20" => 10,
                "angle60" => 20,
                _ => 30
            }
        };
    }

    /// <summary>
    /// No bounds check here; callers validate payload length first. Bytes 34 12 give 0x1234.
    /// </summary>
    private static ushort ReadUInt16LittleEndian(byte[] data, int offset)
    {
        return (ushort)(data[offset] | (data[offset + 1] << 8));
    }

    /// <summary>
    /// Bytes 12 34 give 0x1234.
    /// </summary>
    private static ushort ReadUInt16BigEndian(byte[] data, int offset)
    {
        return (ushort)((data[offset] << 8) | data[offset + 1]);
    }

    /// <summary>
    /// Reads up to length bytes, shortened at the array end, and returns empty when offset is past
    /// it; trailing NULs and spaces are removed.
    /// </summary>
    private static string ReadAscii(byte[] data, int offset, int length)
    {
        if (offset >= data.Length)
        {
            return string.Empty;
        }

        var available = Math.Min(length, data.Length - offset);
        return System.Text.Encoding.ASCII.GetString(data, offset, available).TrimEnd('\0', ' ');
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped and a dot separator: 60.0 gives 60, and
    /// 12.3456 gives 12.346.
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
