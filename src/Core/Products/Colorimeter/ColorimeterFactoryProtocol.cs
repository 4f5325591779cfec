/*
 * Builds and parses binary frames for a factory-service protocol that uses three command bytes:
 * 0xC5 for coefficient transfer, 0xC6 for device parameters and firmware version, and 0xC7 for
 * tuning. Each builder fills a fixed-length array through CreateFactoryFrame, which appends a
 * little-endian CRC-16 Modbus over the preceding bytes and then the constant tail 0xFF 0x00. On
 * receive, TryResolveResponseLength sizes a frame from its leading bytes while data is buffered.
 * TryParseResponse then checks the command byte and checksum tail and splits out operation,
 * version, status and payload, and the typed TryParse methods filter that result by command and
 * operation. Coefficient transfer uses separate begin, slice write or read, and commit frames;
 * begin and commit both carry a profile, an order byte and a package CRC32.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace 光泽度Pro.Core.Products.Colorimeter;

public static class ColorimeterFactoryProtocol
{
    public const byte VersionV1 = 0x01;
    public const byte VersionV2 = 0x02;
    public const byte ParameterVersion = 0x03;
    public const byte Profile10Degree = 10;
    public const byte Profile2Degree = 2;
    public const int TotalSlices = 24;
    /// <summary>
    /// Three 8-byte doubles per coefficient slice; also echoed as the length byte of the commit
    /// frame.
    /// </summary>
    public const int CoefficientPayloadLength = 24;
    /// <summary>
    /// Written at offset 4 of the write-parameters frame; bytes 18 and 19 inside it are always left
    /// zero.
    /// </summary>
    public const int ParameterPayloadLength = 28;
    /// <summary>
    /// Only 23 of these bytes carry fields; byte 22 is the last one written and byte 23 stays zero.
    /// </summary>
    public const int TunePayloadLength = 24;

    /// <summary>
    /// A status byte equal to this value is the only case in which the parsers decode a payload.
    /// </summary>
    public const byte StatusOk = 0x00;

    /// <summary>
    /// Every builder passes a length equal to crcIndex + 4: here 5 data bytes, CRC at 5..6 and tail
    /// at 7..8, giving 9.
    /// </summary>
    public static byte[] BuildReadFactoryParametersCommand()
        => CreateFactoryFrame(9, 5, data =>
        {
            data[0] = 0xC6;
            data[1] = 0x00;
            // The parameter frames declare layout version 3, while tune frames use VersionV1 and
            // coefficient frames use VersionV2.
            data[2] = ParameterVersion;
            data[3] = 0x00;
            data[4] = 0x00;
        });

    public static byte[] BuildReadFirmwareVersionCommand()
        => CreateFactoryFrame(9, 5, data =>
        {
            data[0] = 0xC6;
            data[1] = 0x02;
            data[2] = ParameterVersion;
            data[3] = 0x00;
            data[4] = 0x00;
        });

    /// <summary>
    /// Four header bytes plus the 28-byte payload put the CRC at index 32, giving 36 bytes in
    /// total.
    /// </summary>
    public static byte[] BuildWriteFactoryParametersCommand(ColorimeterFactoryParametersSnapshot snapshot)
        => CreateFactoryFrame(36, 32, data =>
        {
            data[0] = 0xC6;
            data[1] = 0x01;
            data[2] = ParameterVersion;
            data[3] = ParameterPayloadLength;
            WriteParametersPayload(data.AsSpan(4, ParameterPayloadLength), snapshot);
        });

    public static byte[] BuildReadFactoryTuneSnapshotCommand()
        => CreateFactoryFrame(8, 4, data =>
        {
            data[0] = 0xC7;
            data[1] = 0x00;
            data[2] = VersionV1;
            data[3] = 0x00;
        });

    public static byte[] BuildWriteFactoryTuneSnapshotCommand(ColorimeterFactoryTuneSnapshot snapshot)
        => CreateFactoryFrame(32, 28, data =>
        {
            data[0] = 0xC7;
            data[1] = 0x01;
            data[2] = VersionV1;
            data[3] = TunePayloadLength;
            WriteTunePayload(data.AsSpan(4, TunePayloadLength), snapshot);
        });

    /// <summary>
    /// targetMode and flags go into the frame unchanged, with no range check.
    /// </summary>
    public static byte[] BuildAutoTuneCommand(byte targetMode = 0x00, byte flags = 0x00)
        => CreateFactoryFrame(9, 5, data =>
        {
            data[0] = 0xC7;
            data[1] = 0x02;
            data[2] = VersionV1;
            data[3] = targetMode;
            data[4] = flags;
        });

    public static byte[] BuildReadFactoryProfileInfoCommand(byte profile = Profile10Degree)
        => CreateFactoryFrame(10, 6, data =>
        {
            data[0] = 0xC5;
            data[1] = 0x04;
            data[2] = VersionV2;
            data[3] = profile;
            data[4] = 0x00;
            data[5] = 0x00;
        });

    /// <summary>
    /// The layout is 6 header bytes, the package CRC32 at 6..9, four marker bytes at 10..13, and
    /// then the checksum tail from index 14.
    /// </summary>
    public static byte[] BuildBeginCoefficientSessionCommand(byte profile, byte order, byte flags, uint packageCrc32)
        => CreateFactoryFrame(18, 14, data =>
        {
            data[0] = 0xC5;
            data[1] = 0x03;
            data[2] = VersionV2;
            data[3] = profile;
            data[4] = order;
            data[5] = flags;
            // The commit frame writes the package CRC at the same offset and in the same byte
            // order.
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6, 4), packageCrc32);
            data[10] = (byte)'S';
            data[11] = (byte)'C';
            data[12] = (byte)'B';
            data[13] = (byte)'F';
        });

    public static byte[] BuildWriteCoefficientSliceCommand(byte profile,
                                                           byte item,
                                                           byte sequence,
                                                           IReadOnlyList<double> coefficients)
    {
        // The frame reserves exactly 24 bytes (indexes 7..30) before the CRC at 31, so the count
        // must be three for the doubles to fill that space exactly.
        if (coefficients.Count != 3)
        {
            throw new ArgumentException("A coefficient slice must contain exactly 3 coefficients.", nameof(coefficients));
        }

        return CreateFactoryFrame(35, 31, data =>
        {
            data[0] = 0xC5;
            data[1] = 0x01;
            data[2] = VersionV2;
            data[3] = profile;
            data[4] = item;
            data[5] = sequence;
            data[6] = CoefficientPayloadLength;
            for (var i = 0; i < coefficients.Count; i++)
            {
                // BitConverter.GetBytes uses the host's byte order, which is little-endian on
                // common platforms. The other multi-byte fields use explicit little-endian
                // BinaryPrimitives calls.
                Array.Copy(BitConverter.GetBytes(coefficients[i]), 0, data, 7 + i * sizeof(double), sizeof(double));
            }
        });
    }

    public static byte[] BuildReadCoefficientSliceCommand(byte profile, byte item, byte sequence)
        => CreateFactoryFrame(11, 7, data =>
        {
            data[0] = 0xC5;
            data[1] = 0x00;
            data[2] = VersionV2;
            data[3] = profile;
            data[4] = item;
            data[5] = sequence;
            data[6] = 0x00;
        });

    public static byte[] BuildCommitCoefficientSessionCommand(byte profile, byte order, uint packageCrc32)
        => CreateFactoryFrame(14, 10, data =>
        {
            data[0] = 0xC5;
            data[1] = 0x02;
            data[2] = VersionV2;
            data[3] = profile;
            data[4] = order;
            // The commit frame repeats the per-slice payload length (24) in byte 5, alongside the
            // profile and order.
            data[5] = CoefficientPayloadLength;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6, 4), packageCrc32);
        });

    /// <summary>
    /// An empty frame gives FirstOrDefault() == 0, which is not a factory command, so the method
    /// returns false. Once the CRC check passes, the frame has at least 6 bytes, so the later index
    /// reads are in range.
    /// </summary>
    public static bool TryParseResponse(byte[] frame, out ColorimeterFactoryResponseFrame? response)
    {
        response = null;
        if (!IsFactoryCommand(frame.FirstOrDefault()) || !HasValidFactoryCrc(frame))
        {
            return false;
        }

        var operation = frame[1];
        var version = frame.Length > 2 ? frame[2] : 0;
        var status = ResolveStatus(frame);
        var payload = ResolvePayload(frame);
        response = new ColorimeterFactoryResponseFrame(frame[0], frame.Length, operation, version, status, payload);
        return true;
    }

    /// <summary>
    /// Returns false only when the bytes fail to parse or are not a parameters reply. A reply with
    /// a non-OK status or a short payload still returns true, with a null snapshot and the device
    /// status set, so callers must check both outputs.
    /// </summary>
    public static bool TryParseFactoryParameters(byte[] frame, out ColorimeterFactoryParametersSnapshot? snapshot, out int status)
    {
        snapshot = null;
        status = -1;
        if (!TryParseResponse(frame, out var response) ||
            response is null ||
            !TryParseFactoryParameters(response, out snapshot, out status))
        {
            return false;
        }

        return true;
    }

    public static bool TryParseFactoryParameters(ColorimeterFactoryResponseFrame response,
                                                 out ColorimeterFactoryParametersSnapshot? snapshot,
                                                 out int status)
    {
        snapshot = null;
        status = -1;
        // The parameters read request uses operation 0x00, and this parser accepts only 0x80 as
        // its reply.
        if (response.Command != 0xC6 || response.Operation != 0x80)
        {
            return false;
        }

        status = response.Status;
        // Returning true with no snapshot lets the caller tell a device-reported error apart from
        // a frame that is not a parameters reply.
        if (status != StatusOk || response.Payload.Count < ParameterPayloadLength)
        {
            return true;
        }

        snapshot = ReadParametersPayload(response.Payload);
        return true;
    }

    public static bool TryParseFirmwareVersion(byte[] frame, out string versionText, out int status)
    {
        versionText = "";
        status = -1;
        if (!TryParseResponse(frame, out var response) ||
            response is null ||
            response.Command != 0xC6 ||
            response.Operation != 0x82)
        {
            return false;
        }

        status = response.Status;
        // The whole payload is decoded and only trailing NULs are removed. A non-OK status still
        // returns true, with empty text.
        versionText = status == StatusOk
            ? Encoding.ASCII.GetString(response.Payload.ToArray()).TrimEnd('\0')
            : "";
        return true;
    }

    public static bool TryParseTuneSnapshot(byte[] frame, out ColorimeterFactoryTuneSnapshot? snapshot, out int status)
    {
        snapshot = null;
        status = -1;
        if (!TryParseResponse(frame, out var response) ||
            response is null ||
            response.Command != 0xC7 ||
            response.Operation is not (0x80 or 0x82))
        {
            return false;
        }

        status = response.Status;
        if (status != StatusOk || response.Payload.Count < TunePayloadLength)
        {
            return true;
        }

        snapshot = ReadTunePayload(response.Payload);
        return true;
    }

    public static bool TryParseProfileInfo(byte[] frame, out ColorimeterFactoryProfileInfo? profileInfo)
    {
        profileInfo = null;
        // Fields are read at fixed raw-frame offsets rather than from the payload. The 17-byte
        // minimum matches the fixed length that TryResolveResponseLength gives this reply.
        if (!TryParseResponse(frame, out var response) ||
            response is null ||
            response.Command != 0xC5 ||
            response.Operation != 0x85 ||
            frame.Length < 17)
        {
            return false;
        }

        profileInfo = new ColorimeterFactoryProfileInfo(
            frame[3],
            frame[4],
            frame[5],
            frame[6],
            frame[7] != 0,
            BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(8, 4)),
            frame[12]);
        return true;
    }

    public static bool IsFactoryCommand(byte command)
        => command is 0xC5 or 0xC6 or 0xC7;

    /// <summary>
    /// Returns the full expected frame length, or 0 when the command is unknown or too few bytes
    /// have arrived to know the length. For example, C6 80 with buffer[4] = 28 gives 5 header + 28
    /// payload + 4 (CRC and tail) = 37.
    /// </summary>
    public static int TryResolveResponseLength(IReadOnlyList<byte> buffer)
    {
        if (buffer.Count < 2 || !IsFactoryCommand(buffer[0]))
        {
            return 0;
        }

        var command = buffer[0];
        var operation = buffer[1];
        var version = buffer.Count > 2 ? buffer[2] : (byte)0;
        if (command == 0xC6)
        {
            return operation switch
            {
                0x81 => 8,
                0x80 or 0x82 when buffer.Count >= 5 => 5 + buffer[4] + 4,
                _ => 0
            };
        }

        if (command == 0xC7)
        {
            return operation switch
            {
                0x81 => 8,
                0x80 or 0x82 when buffer.Count >= 5 => 5 + buffer[4] + 4,
                _ => 0
            };
        }

        if (command == 0xC5)
        {
            if (operation == 0x85)
            {
                return 17;
            }

            if (operation == 0x83)
            {
                // A V2 slice reply has one more header byte, so its length byte moves from index 6
                // to index 7. For example, a length of 24 gives 8 + 24 + 4 = 36.
                if (version == VersionV2)
                {
                    if (buffer.Count < 8)
                    {
                        return 0;
                    }

                    return 8 + buffer[7] + 4;
                }

                if (buffer.Count < 7)
                {
                    return 0;
                }

                return 7 + buffer[6] + 4;
            }

            // These acknowledgements have a fixed size that grows by one byte under V2, in line
            // with the shifted status index in ResolveStatus.
            if (operation is 0x81 or 0x82 or 0x84)
            {
                if (version != VersionV2)
                {
                    return 10;
                }

                return 11;
            }
        }

        return 0;
    }

    /// <summary>
    /// fill must write only indexes below crcIndex. AppendFactoryCrcTail then overwrites
    /// crcIndex..crcIndex+3, so length must be at least crcIndex + 4.
    /// </summary>
    private static byte[] CreateFactoryFrame(int length, int crcIndex, Action<byte[]> fill)
    {
        var data = new byte[length];
        fill(data);
        AppendFactoryCrcTail(data, crcIndex);
        return data;
    }

    private static void AppendFactoryCrcTail(byte[] data, int crcIndex)
    {
        // The CRC covers every byte before it and excludes the 0xFF 0x00 tail.
        var crc = ColorimeterProtocol.ComputeCrc16Modbus(data.AsSpan(0, crcIndex));
        data[crcIndex] = (byte)(crc & 0xFF);
        data[crcIndex + 1] = (byte)(crc >> 8);
        // HasValidFactoryCrc checks these two constant bytes before it computes any CRC.
        data[crcIndex + 2] = 0xFF;
        data[crcIndex + 3] = 0x00;
    }

    private static bool HasValidFactoryCrc(byte[] frame)
    {
        // Six bytes is the shortest frame that holds a command byte, an operation byte, the CRC
        // and the tail.
        if (frame.Length < 6 || frame[^2] != 0xFF || frame[^1] != 0x00)
        {
            return false;
        }

        // The CRC is always located 4 bytes from the end, whatever the frame's declared lengths
        // say.
        var crcIndex = frame.Length - 4;
        var crc = ColorimeterProtocol.ComputeCrc16Modbus(frame.AsSpan(0, crcIndex));
        return frame[crcIndex] == (byte)(crc & 0xFF) && frame[crcIndex + 1] == (byte)(crc >> 8);
    }

    /// <summary>
    /// For C6 and C7 the status is at index 3. For C5 it is at index 12 in profile info, at index 6
    /// under V2, and at index 5 otherwise; the 0x83 branch and the fallthrough branch give the same
    /// indexes.
    /// </summary>
    private static int ResolveStatus(byte[] frame)
    {
        if (frame[0] == 0xC6 || frame[0] == 0xC7)
        {
            return frame.Length > 3 ? frame[3] : 0;
        }

        if (frame[0] == 0xC5)
        {
            if (frame[1] == 0x85)
            {
                // A missing status byte reads as 0, which is equal to StatusOk.
                return frame.Length > 12 ? frame[12] : 0;
            }

            var versionV2 = frame.Length > 2 && frame[2] == VersionV2;
            if (frame[1] == 0x83)
            {
                return versionV2 ? ReadOptional(frame, 6) : ReadOptional(frame, 5);
            }

            return versionV2 ? ReadOptional(frame, 6) : ReadOptional(frame, 5);
        }

        return 0;
    }

    private static IReadOnlyList<byte> ResolvePayload(byte[] frame)
    {
        // Only the C6/C7 read-style replies (0x80, 0x82) carry a length byte at index 4 and a
        // payload starting at index 5.
        if ((frame[0] == 0xC6 || frame[0] == 0xC7) && frame[1] is 0x80 or 0x82)
        {
            if (frame.Length >= 9)
            {
                var payloadLength = frame[4];
                // Take stops at the end of the frame, so an oversized length byte yields a shorter
                // list rather than an exception. The length checks in the typed parsers then leave
                // the snapshot null.
                return frame.Skip(5).Take(payloadLength).ToArray();
            }
        }

        if (frame[0] == 0xC5 && frame[1] == 0x83)
        {
            // As in TryResolveResponseLength, V2 shifts the length byte and the payload start one
            // byte later.
            var versionV2 = frame[2] == VersionV2;
            var lengthIndex = versionV2 ? 7 : 6;
            var payloadStart = versionV2 ? 8 : 7;
            var payloadLength = ReadOptional(frame, lengthIndex);
            return frame.Skip(payloadStart).Take(payloadLength).ToArray();
        }

        if (frame[0] == 0xC5 && frame[1] == 0x85 && frame.Length >= 17)
        {
            // Bytes 3..12 are the same span that TryParseProfileInfo reads field by field, and
            // they include the status byte at index 12.
            return frame.Skip(3).Take(10).ToArray();
        }

        return Array.Empty<byte>();
    }

    /// <summary>
    /// Lets ResolveStatus and ResolvePayload read short frames, returning 0 instead of throwing.
    /// </summary>
    private static int ReadOptional(byte[] frame, int index)
    {
        if (index < 0 || index >= frame.Length)
        {
            return 0;
        }

        return frame[index];
    }

    /// <summary>
    /// Layout: 0 logo flag, 1 minutes, 2..3 product type, 4..7 manufacture date, 8..17 serial,
    /// 18..19 zero, 20..27 name. Values are clamped before the cast so they saturate rather than
    /// wrap; for example, 300 minutes becomes 255, not 44.
    /// </summary>
    private static void WriteParametersPayload(Span<byte> payload, ColorimeterFactoryParametersSnapshot snapshot)
    {
        payload.Clear();
        payload[0] = snapshot.LogoEnabled ? (byte)0x01 : (byte)0x00;
        payload[1] = (byte)Math.Clamp(snapshot.ShutdownMinutes, 0, byte.MaxValue);
        BinaryPrimitives.WriteUInt16LittleEndian(payload[2..4], (ushort)Math.Clamp(snapshot.ProductType, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt32LittleEndian(payload[4..8], snapshot.ManufactureDate);
        WriteAscii(payload[8..18], snapshot.SerialNumber);
        WriteAscii(payload[20..28], snapshot.ProductName);
    }

    private static ColorimeterFactoryParametersSnapshot ReadParametersPayload(IReadOnlyList<byte> payload)
    {
        // Callers pass only payloads of at least 28 bytes, so every fixed offset below is in
        // range.
        var data = payload.Take(ParameterPayloadLength).ToArray();
        return new ColorimeterFactoryParametersSnapshot(
            data[0] != 0,
            data[1],
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2, 2)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4, 4)),
            ReadAscii(data.AsSpan(8, 10)),
            ReadAscii(data.AsSpan(20, 8)));
    }

    /// <summary>
    /// Each field is clamped to the range of its byte or little-endian ushort slot before writing.
    /// For example, a TargetClear of -5 is sent as 0 and 70000 is sent as 65535.
    /// </summary>
    private static void WriteTunePayload(Span<byte> payload, ColorimeterFactoryTuneSnapshot snapshot)
    {
        payload.Clear();
        payload[0] = (byte)Math.Clamp(snapshot.LedCurrent, 0, byte.MaxValue);
        payload[1] = (byte)Math.Clamp(snapshot.Gain, 0, byte.MaxValue);
        payload[2] = (byte)Math.Clamp(snapshot.IntegrationTime, 0, byte.MaxValue);
        BinaryPrimitives.WriteUInt16LittleEndian(payload[3..5], (ushort)Math.Clamp(snapshot.TargetClear, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(payload[5..7], (ushort)Math.Clamp(snapshot.LowerClear, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(payload[7..9], (ushort)Math.Clamp(snapshot.UpperClear, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(payload[9..11], (ushort)Math.Clamp(snapshot.HardHighClear, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(payload[11..13], (ushort)Math.Clamp(snapshot.SaturationLimit, 0, ushort.MaxValue));
        payload[13] = (byte)Math.Clamp(snapshot.DarkMode, 0, byte.MaxValue);
        payload[14] = (byte)Math.Clamp(snapshot.DarkValid, 0, byte.MaxValue);
        BinaryPrimitives.WriteUInt16LittleEndian(payload[15..17], (ushort)Math.Clamp(snapshot.Clear1, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(payload[17..19], (ushort)Math.Clamp(snapshot.Clear2, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(payload[19..21], (ushort)Math.Clamp(snapshot.PeakRaw, 0, ushort.MaxValue));
        payload[21] = (byte)Math.Clamp(snapshot.SaturationFlags, 0, byte.MaxValue);
        payload[22] = (byte)Math.Clamp(snapshot.ResultStatus, 0, byte.MaxValue);
    }

    private static ColorimeterFactoryTuneSnapshot ReadTunePayload(IReadOnlyList<byte> payload)
    {
        // TryParseTuneSnapshot calls this only when the payload has at least 24 bytes. The layout
        // mirrors WriteTunePayload, and byte 23 is ignored.
        var data = payload.Take(TunePayloadLength).ToArray();
        return new ColorimeterFactoryTuneSnapshot(
            data[0],
            data[1],
            data[2],
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(3, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(5, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(7, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(9, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(11, 2)),
            data[13],
            data[14],
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(15, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(17, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(19, 2)),
            data[21],
            data[22]);
    }

    /// <summary>
    /// The target is cleared first, so null or whitespace-only input leaves all zeros. Only
    /// printable ASCII 0x20..0x7E is kept, so "AB\tC" becomes "ABC". Longer text is cut to the
    /// field size with no terminator.
    /// </summary>
    private static void WriteAscii(Span<byte> target, string? value)
    {
        target.Clear();
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var bytes = Encoding.ASCII.GetBytes(value.Where(ch => ch is >= (char)0x20 and <= (char)0x7E).ToArray());
        bytes.AsSpan(0, Math.Min(bytes.Length, target.Length)).CopyTo(target);
    }

    private static string ReadAscii(ReadOnlySpan<byte> bytes)
    {
        // When a value fills the field completely there is no NUL, so the whole span is decoded.
        var terminator = bytes.IndexOf((byte)0x00);
        if (terminator < 0)
        {
            terminator = bytes.Length;
        }

        // Trim also drops leading and trailing spaces, so such padding does not survive a
        // write-then-read cycle.
        return Encoding.ASCII.GetString(bytes[..terminator]).Trim();
    }
}
