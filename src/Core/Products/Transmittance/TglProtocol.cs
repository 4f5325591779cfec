/*
 * Turns the byte streams of a transmittance device into parsed frames, device identity and
 * measurement records, and builds the commands sent to it. Incoming chunks are added to one shared
 * buffer that is kept between Parse calls, so a frame split across reads is finished on a later
 * call. TryTakeFrame finds the start of a frame, checks its length and checksum, and hands whole
 * frames to ParseFrame. ParseFrame reads either the CRC-protected factory format (0x55 head) or
 * the XOR-protected legacy D391 format (0xD3 0x91 head). Device-info frames become a probe
 * identity and measurement frames become a measurement record. Reset clears any partial data.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using 光泽度Pro.Core.Qc;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Services;

namespace 光泽度Pro.Core.Products.Transmittance;

/// <summary>
/// Device details decoded from a device-info payload; BatteryRaw and BatteryPercent are copied as
/// they arrive, and the two version bytes are fixed at 1 for the shorter payload layout.
/// </summary>
public sealed record TglDeviceInfo(
    string ProductKind,
    string SerialNumber,
    string Model,
    string FirmwareVersion,
    byte BatteryRaw,
    byte BatteryPercent,
    byte ChannelMask,
    byte PayloadVersion,
    byte ProtocolVersion);

/// <summary>
/// Transmittance is the value shown to the user, while RawTransmittance is the value before
/// processing; the D391 format fills both with the same number.
/// </summary>
public sealed record TglMeasurement(
    double Transmittance,
    double RawTransmittance,
    string Channel,
    TglFrameStatus Status);

public sealed class TglProtocol : IProductProtocol
{
    public const string FrameKindDeviceInfo = "tgl.deviceInfo";
    public const string FrameKindMeasure = "tgl.measure";
    public const string FrameKindReadRaw = "tgl.readRaw";
    public const string FrameKindStatus = "tgl.status";
    public const string FrameKindLegacyD391Measure = "tgl.d391.measure";

    /// <summary>
    /// A factory frame is head, function, register address, total length, payload, then CRC high
    /// and low byte, so an empty payload gives the 6-byte minimum.
    /// </summary>
    private const byte FactoryHead = 0x55;
    private const byte FactoryFuncSample = 0x02;
    private const byte FactoryFuncRead = 0x04;
    private const byte FactoryFuncWrite = 0x10;
    private const byte RegDeviceInfo = 0x02;
    private const byte RegRawTransmittance = 0x0a;
    private const int FactoryMinLength = 6;
    /// <summary>
    /// Legacy D391 frames start with two head bytes and end with an XOR of all earlier bytes; their
    /// length depends only on the mode byte.
    /// </summary>
    private const byte D391Head0 = 0xD3;
    private const byte D391Head1 = 0x91;
    private const byte D391DeviceAddr = 0x01;
    private const byte D391CommandFieldLength = 0x03;
    private const byte D391CommandSampleOnce = 0x02;
    private const int D391SingleMeasureLength = 12;
    private const int D391StatisticsMeasureLength = 13;
    /// <summary>
    /// Caps the receive buffer and is also the upper limit accepted for a declared factory frame
    /// length.
    /// </summary>
    private const int MaxBufferLength = 512;

    /// <summary>
    /// Holds bytes that have not yet formed a whole frame; it lasts across Parse calls until Reset.
    /// </summary>
    private readonly List<byte> _buffer = new();

    public byte[] BuildHandshakeCommand()
    {
        // Asks for the device-info register with no payload, giving 55 04 02 06 followed by the
        // two CRC bytes.
        return BuildFrame(FactoryFuncRead, RegDeviceInfo, ReadOnlySpan<byte>.Empty);
    }

    public byte[] BuildMeasureCommand(MeasureRequest request)
    {
        // Option keys are case-sensitive, but the "legacyD391" value is matched ignoring case; any
        // other protocol value uses the factory format.
        if (request.Options.TryGetValue("protocol", out var protocol)
            && protocol.Equals("legacyD391", StringComparison.OrdinalIgnoreCase))
        {
            return BuildD391Command(D391CommandSampleOnce);
        }

        // With no "channel" option the visible channel is used, and its code becomes the single
        // payload byte, so the frame is 7 bytes long with 0x07 at index 3.
        var channel = request.Options.TryGetValue("channel", out var requestedChannel)
            ? requestedChannel
            : "visible";
        byte[] payload =
        {
            TglChannels.ToCode(channel)
        };
        return BuildFrame(FactoryFuncSample, RegRawTransmittance, payload);
    }

    public byte[] BuildCalibrationCommand(CalibrationRequest request)
    {
        // Always throws, so callers must not send calibration requests through this protocol.
        throw new NotSupportedException("TGL calibration commands are not wired in the first desktop integration.");
    }

    public byte[] BuildSettingsCommand(SettingsRequest request)
    {
        // Always throws, like calibration, so settings requests must be handled elsewhere.
        throw new NotSupportedException("TGL settings commands are not wired in the first desktop integration.");
    }

    /// <summary>
    /// Returns an empty result for empty input without touching the buffer; otherwise every
    /// complete frame in the buffer is parsed in order.
    /// </summary>
    public ProductParseResult Parse(ReadOnlySpan<byte> data)
    {
        var result = new ProductParseResult();
        if (data.Length == 0)
        {
            return result;
        }

        foreach (var value in data)
        {
            _buffer.Add(value);
        }

        // When the buffer grows past the cap, the oldest bytes are dropped so that only the newest
        // 512 remain, which can cut into a partial frame.
        if (_buffer.Count > MaxBufferLength)
        {
            _buffer.RemoveRange(0, _buffer.Count - MaxBufferLength);
        }

        // TryTakeFrame returns true with a null frame when it threw bytes away, so the loop tries
        // again instead of stopping.
        while (TryTakeFrame(out var frame))
        {
            if (frame is null)
            {
                continue;
            }

            var frameData = ParseFrame(frame);
            if (frameData is null)
            {
                continue;
            }

            result.Frames.Add(frameData);
            // If one read holds several device-info or measurement frames, each later frame
            // replaces the earlier identity or measurement, so the last one wins.
            if (frameData.NativeFrame is TglDeviceInfo info)
            {
                result.DeviceIdentity = BuildIdentity(info);
            }

            if (frameData.NativeFrame is TglMeasurement)
            {
                result.Measurement = BuildMeasurementRecord(frameData);
            }
        }

        return result;
    }

    public void Reset()
    {
        _buffer.Clear();
    }

    public static byte[] BuildFrame(byte func, byte addr, ReadOnlySpan<byte> payload)
    {
        // The length byte holds the whole frame size, including head and CRC, not just the payload
        // size.
        var totalLength = FactoryMinLength + payload.Length;
        var frame = new byte[totalLength];
        frame[0] = FactoryHead;
        frame[1] = func;
        frame[2] = addr;
        frame[3] = (byte)totalLength;
        payload.CopyTo(frame.AsSpan(4));

        // The CRC covers everything except its own two bytes and is stored high byte first, which
        // matches how TryTakeFrame reads it back.
        var crc = ComputeCrc16(frame.AsSpan(0, totalLength - 2));
        frame[totalLength - 2] = (byte)(crc >> 8);
        frame[totalLength - 1] = (byte)(crc & 0xFF);
        return frame;
    }

    public static ushort ComputeCrc16(ReadOnlySpan<byte> data)
    {
        // CRC-16 with polynomial 0x1021, processed high bit first, starting at 0xFFFF with no
        // final XOR.
        ushort reg = 0xFFFF;
        foreach (var item in data)
        {
            reg ^= (ushort)(item << 8);
            for (var i = 0; i < 8; i++)
            {
                reg = (reg & 0x8000) != 0
                    ? (ushort)((reg << 1) ^ 0x1021)
                    : (ushort)(reg << 1);
            }
        }

        return reg;
    }

    private static byte[] BuildD391Command(byte command)
    {
        // The last byte starts as zero and is then set to the XOR of the first five; for the
        // sample command, D3^91^01^03^02 gives 0x42.
        var frame = new byte[] { D391Head0, D391Head1, D391DeviceAddr, D391CommandFieldLength, command, 0x00 };
        frame[^1] = ComputeXor(frame.AsSpan(0, frame.Length - 1));
        return frame;
    }

    private static byte ComputeXor(ReadOnlySpan<byte> data)
    {
        byte xor = 0;
        foreach (var item in data)
        {
            xor ^= item;
        }

        return xor;
    }

    private bool TryTakeFrame(out byte[]? frame)
    {
        frame = null;
        // Resynchronises by dropping any leading bytes that cannot start either frame format.
        while (_buffer.Count > 0 && _buffer[0] is not FactoryHead and not D391Head0)
        {
            _buffer.RemoveAt(0);
        }

        // Waits for at least 6 bytes before choosing a format; a D391 frame needs 12 or more
        // anyway.
        if (_buffer.Count < FactoryMinLength)
        {
            return false;
        }

        if (_buffer[0] == D391Head0)
        {
            return TryTakeD391Frame(out frame);
        }

        // An unknown function byte means this 0x55 was not a real head, so only that byte is
        // dropped and scanning starts again from the next one.
        if (!IsFactoryFunction(_buffer[1]))
        {
            _buffer.RemoveAt(0);
            return _buffer.Count > 0;
        }

        // The declared length comes from index 3; values below 6 are treated as a false head in
        // the same way.
        var frameLength = _buffer[3];
        if (frameLength < FactoryMinLength || frameLength > MaxBufferLength)
        {
            _buffer.RemoveAt(0);
            return _buffer.Count > 0;
        }

        if (_buffer.Count < frameLength)
        {
            return false;
        }

        // The candidate is removed before its CRC is checked, so a frame that fails the check is
        // thrown away in full rather than rescanned byte by byte.
        var candidate = _buffer.Take(frameLength).ToArray();
        _buffer.RemoveRange(0, frameLength);
        var actualCrc = BinaryPrimitives.ReadUInt16BigEndian(candidate.AsSpan(frameLength - 2, 2));
        var expectedCrc = ComputeCrc16(candidate.AsSpan(0, frameLength - 2));
        if (actualCrc != expectedCrc)
        {
            // True means that enough bytes are left for another attempt; in both cases the caller
            // gets no frame.
            return _buffer.Count >= FactoryMinLength;
        }

        frame = candidate;
        return true;
    }

    private static bool IsFactoryFunction(byte value)
    {
        return value is FactoryFuncSample or FactoryFuncRead or FactoryFuncWrite;
    }

    private bool TryTakeD391Frame(out byte[]? frame)
    {
        frame = null;
        if (_buffer.Count < 2)
        {
            return false;
        }

        // Without the second head byte, only the first byte is dropped and the search goes on.
        if (_buffer[1] != D391Head1)
        {
            _buffer.RemoveAt(0);
            return _buffer.Count >= FactoryMinLength;
        }

        // At least the 12-byte single frame must be present before the mode byte at index 4 is
        // read.
        if (_buffer.Count < D391SingleMeasureLength)
        {
            return false;
        }

        // Mode 0x03 marks the 13-byte statistics frame, and any other mode value is read as the
        // 12-byte single frame.
        var frameLength = _buffer[4] == 0x03
            ? D391StatisticsMeasureLength
            : D391SingleMeasureLength;

        if (_buffer.Count < frameLength)
        {
            return false;
        }

        var candidate = _buffer.Take(frameLength).ToArray();
        _buffer.RemoveRange(0, frameLength);

        // The checksum is the XOR of every byte except the last one, which must equal that result.
        byte xor = 0;
        for (var index = 0; index < frameLength - 1; index++)
        {
            xor ^= candidate[index];
        }

        if (xor != candidate[frameLength - 1])
        {
            return _buffer.Count >= FactoryMinLength;
        }

        frame = candidate;
        return true;
    }

    private static ProductFrameData? ParseFrame(byte[] frame)
    {
        if (frame.Length == 0)
        {
            return null;
        }

        if (frame[0] == D391Head0)
        {
            return ParseD391Frame(frame);
        }

        return ParseFactoryFrame(frame);
    }

    /// <summary>
    /// The payload is whatever lies between the 4-byte header and the 2-byte CRC; a 16-byte frame,
    /// for example, has 10 payload bytes starting at index 4.
    /// </summary>
    private static ProductFrameData? ParseFactoryFrame(byte[] frame)
    {
        if (frame.Length < FactoryMinLength || frame[0] != FactoryHead)
        {
            return null;
        }

        var command = frame[1];
        var address = frame[2];
        var payloadLength = frame.Length - FactoryMinLength;
        var payload = frame.AsSpan(4, payloadLength);
        var data = new ProductFrameData
        {
            ProductKind = ProductKind.Transmittance,
            Command = command,
            Data = payload.ToArray(),
            Raw = frame,
            Properties =
            {
                ["protocol"] = "TglBinaryV1",
                ["function"] = command.ToString(CultureInfo.InvariantCulture),
                ["address"] = address.ToString(CultureInfo.InvariantCulture)
            }
        };

        // A one-byte payload is taken as a status reply before the function and register are
        // looked at, whichever register it came from.
        if (payloadLength == 1)
        {
            var status = (TglFrameStatus)payload[0];
            data.FrameKind = FrameKindStatus;
            data.NativeFrame = status;
            data.Properties["status"] = NormalizeStatus(status);
            return data;
        }

        if (command == FactoryFuncRead && address == RegDeviceInfo)
        {
            var info = ParseDeviceInfoPayload(payload);
            // A device-info payload too short for either layout still returns the frame, but with
            // no FrameKind or NativeFrame set.
            if (info is null)
            {
                return data;
            }

            data.FrameKind = FrameKindDeviceInfo;
            data.NativeFrame = info;
            data.Properties["product"] = info.ProductKind;
            data.Properties["model"] = info.Model;
            data.Properties["serialNumber"] = info.SerialNumber;
            data.Properties["firmwareVersion"] = info.FirmwareVersion;
            data.Properties["batteryPercent"] = info.BatteryPercent.ToString(CultureInfo.InvariantCulture);
            data.Properties["channelMask"] = info.ChannelMask.ToString(CultureInfo.InvariantCulture);
            data.Properties["supportedChannels"] = string.Join(",", TglChannels.FromMask(info.ChannelMask));
            return data;
        }

        // Both sample and read replies from the raw-transmittance register carry a measurement,
        // and the function byte decides which layout is read.
        if (address == RegRawTransmittance && command is FactoryFuncSample or FactoryFuncRead)
        {
            var measurement = ParseMeasurementPayload(command, payload);
            if (measurement is null)
            {
                return data;
            }

            data.FrameKind = command == FactoryFuncRead ? FrameKindReadRaw : FrameKindMeasure;
            data.NativeFrame = measurement;
            AddMeasurementProperties(data, measurement);
            return data;
        }

        // Any other frame that passed its CRC is reported as a status frame with no decoded
        // content.
        data.FrameKind = FrameKindStatus;
        return data;
    }

    private static ProductFrameData? ParseD391Frame(byte[] frame)
    {
        if (frame.Length is not (D391SingleMeasureLength or D391StatisticsMeasureLength))
        {
            return null;
        }

        // The statistics frame has one more byte before its value, so the reading starts at index
        // 8 instead of 7.
        var offset = frame.Length == D391StatisticsMeasureLength ? 8 : 7;
        // The big-endian value is in tenths, so bytes 0x03 0x84 (900) become 90.0; the channel is
        // always reported as visible and the status as Ok.
        var raw = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(offset, 2)) / 10.0;
        var measurement = new TglMeasurement(raw, raw, "visible", TglFrameStatus.Ok);
        var data = new ProductFrameData
        {
            ProductKind = ProductKind.Transmittance,
            FrameKind = FrameKindLegacyD391Measure,
            Command = frame[4],
            Raw = frame,
            NativeFrame = measurement,
            Properties =
            {
                ["protocol"] = "TGL D391"
            }
        };

        data.Properties["legacyMode"] = frame[4] == 0x03 ? "statistics" : "single";
        AddMeasurementProperties(data, measurement);
        return data;
    }

    private static TglDeviceInfo? ParseDeviceInfoPayload(ReadOnlySpan<byte> payload)
    {
        // The longer layout applies only when the second byte is 't' or 'T'; its product-kind
        // field starts at that same byte.
        if (payload.Length >= 49)
        {
            var frameVersion = payload[1];
            if (frameVersion is (byte)'t' or (byte)'T')
            {
                var payloadVersion = payload[0];
                var productKind = ReadAscii(payload.Slice(1, 4));
                var serialNumber = ReadAscii(payload.Slice(5, 16));
                var model = ReadAscii(payload.Slice(21, 16));
                var firmwareVersion = ReadAscii(payload.Slice(37, 8));
                var battery = payload[45];
                var batteryPercent = payload[46];
                var channelMask = payload[47];
                var protocolVersion = payload[48];
                return new TglDeviceInfo(productKind, serialNumber, model, firmwareVersion, battery, batteryPercent, channelMask, payloadVersion, protocolVersion);
            }
        }

        // The shorter layout is used for 38 to 48 byte payloads and for longer ones without the
        // marker; it has no channel mask, so the mask is taken from the model name.
        if (payload.Length >= 38)
        {
            var productKind = ReadAscii(payload.Slice(0, 4));
            var serialNumber = ReadAscii(payload.Slice(4, 10));
            var model = ReadAscii(payload.Slice(14, 14));
            var firmwareVersion = ReadAscii(payload.Slice(28, 8));
            var battery = payload[36];
            var batteryPercent = payload[37];
            var channelMask = TglChannels.InferMaskFromModel(model);
            return new TglDeviceInfo(productKind, serialNumber, model, firmwareVersion, battery, batteryPercent, channelMask, 1, 1);
        }

        return null;
    }

    private static TglMeasurement? ParseMeasurementPayload(byte func, ReadOnlySpan<byte> payload)
    {
        if (func == FactoryFuncSample)
        {
            // A sample reply carries status, channel code, then raw and processed floats at
            // offsets 2 and 6; extra bytes after the first 10 are ignored.
            if (payload.Length >= 10)
            {
                var status = (TglFrameStatus)payload[0];
                var channel = TglChannels.FromCode(payload[1]);
                var raw = ReadFloat(payload.Slice(2, 4));
                var transmittance = ReadFloat(payload.Slice(6, 4));
                return new TglMeasurement(transmittance, raw, channel, status);
            }

            if (payload.Length == 1)
            {
                return new TglMeasurement(0, 0, "visible", (TglFrameStatus)payload[0]);
            }
        }

        // A read reply has no status or channel, so Ok and visible are assumed, with raw at offset
        // 0 and processed at offset 4.
        if (func == FactoryFuncRead && payload.Length >= 8)
        {
            var raw = ReadFloat(payload.Slice(0, 4));
            var transmittance = ReadFloat(payload.Slice(4, 4));
            return new TglMeasurement(transmittance, raw, "visible", TglFrameStatus.Ok);
        }

        return null;
    }

    private static ProductProbeResult BuildIdentity(TglDeviceInfo info)
    {
        // Blank model falls back to "TGL"; with serial "123" the display name becomes "TGL-123",
        // and a blank serial leaves the model alone.
        var model = string.IsNullOrWhiteSpace(info.Model) ? "TGL" : info.Model;
        var displayName = string.IsNullOrWhiteSpace(info.SerialNumber)
            ? model
            : $"{model}-{info.SerialNumber}";

        return new ProductProbeResult(
            ProductKind.Transmittance,
            ProductRegistry.ToKey(ProductKind.Transmittance),
            model,
            info.SerialNumber,
            DeviceTransportKind.UsbSerial,
            string.Empty,
            displayName,
            96,
            "TGL device info frame",
            new Dictionary<string, string>
            {
                ["product"] = info.ProductKind,
                ["firmwareVersion"] = info.FirmwareVersion,
                ["batteryRaw"] = info.BatteryRaw.ToString(CultureInfo.InvariantCulture),
                ["batteryPercent"] = info.BatteryPercent.ToString(CultureInfo.InvariantCulture),
                ["channelMask"] = info.ChannelMask.ToString(CultureInfo.InvariantCulture),
                ["supportedChannels"] = string.Join(",", TglChannels.FromMask(info.ChannelMask)),
                ["payloadVersion"] = info.PayloadVersion.ToString(CultureInfo.InvariantCulture),
                ["protocolVersion"] = info.ProtocolVersion.ToString(CultureInfo.InvariantCulture),
                ["protocol"] = "TglBinaryV1"
            });
    }

    private static MeasurementRecordData BuildMeasurementRecord(ProductFrameData frame)
    {
        var record = new MeasurementRecordData
        {
            ProductKind = ProductRegistry.ToKey(ProductKind.Transmittance),
            RecordType = "sample",
            MeasuredAt = DateTime.Now,
            RawPayload = new ProductPayloadData()
        };

        // Frames without a decoded measurement still produce a record, but with no values and no
        // result set.
        if (frame.NativeFrame is not TglMeasurement measurement)
        {
            return record;
        }

        record.Values.Add(new MeasurementValueData
        {
            Key = "transmittance",
            Label = "透光率",
            NumberValue = measurement.Transmittance,
            Unit = "%",
            Role = "measurement",
            DisplayOrder = 10
        });
        record.Values.Add(new MeasurementValueData
        {
            Key = "rawTransmittance",
            Label = "原始透光率",
            NumberValue = measurement.RawTransmittance,
            Unit = "%",
            Role = "raw",
            DisplayOrder = 20
        });
        record.Values.Add(new MeasurementValueData
        {
            Key = "channel",
            Label = "通道",
            TextValue = measurement.Channel,
            Role = "channel",
            DisplayOrder = 30
        });

        record.Result.OverallStatus = NormalizeStatus(measurement.Status);
        // Up to three decimals with invariant culture, so 87.5 becomes "87.5%".
        record.Result.Summary = measurement.Transmittance.ToString("0.###", CultureInfo.InvariantCulture) + "%";
        record.RawPayload.TextValues["protocol"] = "TglBinaryV1";
        record.RawPayload.TextValues["channel"] = measurement.Channel;
        record.RawPayload.NumberValues["transmittance"] = measurement.Transmittance;
        record.RawPayload.NumberValues["rawTransmittance"] = measurement.RawTransmittance;
        return record;
    }

    private static void AddMeasurementProperties(ProductFrameData data, TglMeasurement measurement)
    {
        data.Properties["status"] = NormalizeStatus(measurement.Status);
        data.Properties["channel"] = measurement.Channel;
        data.Properties["channelName"] = TglChannels.ToDisplayName(measurement.Channel);
        data.Properties["transmittance"] = measurement.Transmittance.ToString("0.###", CultureInfo.InvariantCulture);
        data.Properties["rawTransmittance"] = measurement.RawTransmittance.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Status codes outside the named cases all become "error".
    /// </summary>
    private static string NormalizeStatus(TglFrameStatus status)
    {
        return status switch
        {
            TglFrameStatus.Ok => "ok",
            TglFrameStatus.LengthError => "length_error",
            TglFrameStatus.Unsupported => "unsupported",
            TglFrameStatus.VerifyError => "verify_error",
            TglFrameStatus.ChannelUnsupported => "channel_unsupported",
            TglFrameStatus.Busy => "busy",
            _ => "error"
        };
    }

    private static string ReadAscii(ReadOnlySpan<byte> data)
    {
        // The text is cut at the first NUL and then trimmed, so "AB \0\0" becomes "AB".
        var text = Encoding.ASCII.GetString(data);
        var nul = text.IndexOf('\0');
        if (nul >= 0)
        {
            text = text[..nul];
        }

        return text.Trim();
    }

    private static double ReadFloat(ReadOnlySpan<byte> data)
    {
        // Floats are little-endian, unlike the big-endian CRC and D391 values, and are rounded to
        // three decimals.
        return Math.Round(BinaryPrimitives.ReadSingleLittleEndian(data), 3);
    }
}
