/*
 * Builds fixed-length colorimeter command frames and decodes response frames from a byte stream.
 * Every command is a zero-filled array with the command byte first and 0xff at the second-to-last
 * position, the same tail HasValidTail checks on responses; WrapUsbCommand can add a 0x55 prefix
 * and a CRC-16/Modbus suffix. ReceiveData appends bytes to an instance buffer, resynchronises on
 * known command bytes, and cuts frames whose length is found by trial-parsing candidate lengths,
 * with 0xc5–0xc7 handed to ColorimeterFactoryProtocol. The buffer is the only state, and Reset
 * clears it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace 光泽度Pro.Core.Products.Colorimeter;

public sealed class ColorimeterProtocol
{
    /// <summary>
    /// Bytes that may start a response frame; any byte not listed here is skipped as noise while
    /// scanning.
    /// </summary>
    private static readonly byte[] KnownCommands = [0xc0, 0xc1, 0xc2, 0xc4, 0xca, 0xc5, 0xc6, 0xc7];
    private readonly List<byte> _receiveBuffer = [];

    public void Reset()
    {
        _receiveBuffer.Clear();
    }

    public static byte[] BuildReadDeviceInfoCommand()
    {
        // Arguments are total length, command byte and tail index; the tail index is always length
        // minus 2, e.g. 14 and 12.
        return CreateCommand(14, 0xc0, 12, static data =>
        {
            data[1] = 0x01;
        });
    }

    public static byte[] BuildWriteSettingsCommand(ColorimeterSettingsPayload settings)
    {
        // Layout: codes in bytes 6-11, four little-endian float32 tolerances at 12, 16, 20 and 24,
        // language at 28, tail 0xff at 38. Each code is clamped, so a ColorSpaceCode of 30 is
        // written as 26 and -1 as 0.
        return CreateCommand(40, 0xc0, 38, data =>
        {
            data[1] = 0x00;
            data[4] = 0x00;
            data[6] = ToByteCode(settings.ColorSpaceCode, 0, 26);
            data[7] = ToByteCode(settings.LightTypeCode, 0, 24);
            data[8] = ToByteCode(settings.ObserverCode, 0, 1);
            data[9] = ToByteCode(settings.SecondLightTypeCode, 0, 24);
            data[10] = ToByteCode(settings.SecondObserverCode, 0, 1);
            data[11] = ToByteCode(settings.DeltaFormulaCode, 0, 3);
            WriteSingle(data, 12, settings.DeltaE76Tolerance);
            WriteSingle(data, 16, settings.CmcTolerance);
            WriteSingle(data, 20, settings.DeltaE00Tolerance);
            WriteSingle(data, 24, settings.DeltaE94Tolerance);
            data[28] = ToByteCode(settings.LanguageCode, 0, 1);
        });
    }

    public static byte[] BuildStandardMeasureCommand()
    {
        return CreateCommand(20, 0xc4, 18, static data =>
        {
            // Byte 1 selects the target, 0x01 standard and 0x02 sample; ParseMeasureFrame maps the
            // same values back.
            data[1] = 0x01;
        });
    }

    public static byte[] BuildSampleMeasureCommand()
    {
        return CreateCommand(20, 0xc4, 18, static data =>
        {
            data[1] = 0x02;
        });
    }

    public static byte[] BuildWhiteCalibrationCommand()
    {
        return CreateCommand(8, 0xca, 6, static data =>
        {
            data[1] = 0x10;
        });
    }

    public static byte[] BuildBlackCalibrationCommand()
    {
        return CreateCommand(8, 0xca, 6, static data =>
        {
            data[1] = 0x11;
        });
    }

    public static byte[] BuildReadCalibrationValueCommand()
    {
        // With no fill, bytes 1 to 17 stay zero; the write variant instead sets byte 1 to 0x01 and
        // puts X, Y and Z floats at 6, 10 and 14.
        return CreateCommand(20, 0xc1, 18);
    }

    public static byte[] BuildWriteCalibrationValueCommand(ColorimeterXyz calibration)
    {
        return CreateCommand(20, 0xc1, 18, data =>
        {
            data[1] = 0x01;
            WriteSingle(data, 6, calibration.X);
            WriteSingle(data, 10, calibration.Y);
            WriteSingle(data, 14, calibration.Z);
        });
    }

    public static byte[] BuildFactoryResetCommand()
    {
        return CreateCommand(8, 0xc2, 6);
    }

    public static byte[] WrapUsbCommand(byte[] command)
    {
        if (command.Length == 0)
        {
            return Array.Empty<byte>();
        }

        // Output is three bytes longer: an 8-byte command gives 0x55, 8 bytes and 2 CRC bytes, 11
        // in all. The CRC covers prefix and command and is stored high byte first.
        var framed = new byte[command.Length + 3];
        framed[0] = 0x55;
        Array.Copy(command, 0, framed, 1, command.Length);
        var crc = ComputeCrc16Modbus(framed.AsSpan(0, framed.Length - 2));
        framed[^2] = (byte)(crc >> 8);
        framed[^1] = (byte)(crc & 0xff);
        return framed;
    }

    public static ushort ComputeCrc16Modbus(ReadOnlySpan<byte> data)
    {
        // Initial value 0xffff and reflected polynomial 0xa001, shifting out the least significant
        // bit first.
        ushort crc = 0xffff;
        foreach (var value in data)
        {
            crc ^= value;
            for (var i = 0; i < 8; i++)
            {
                var lsb = (crc & 0x0001) != 0;
                crc >>= 1;
                if (lsb)
                {
                    crc ^= 0xa001;
                }
            }
        }

        return crc;
    }

    public IReadOnlyList<ColorimeterParsedFrame> ReceiveData(byte[] rawBytes)
    {
        if (rawBytes.Length == 0)
        {
            return Array.Empty<ColorimeterParsedFrame>();
        }

        _receiveBuffer.AddRange(rawBytes);
        var frames = new List<ColorimeterParsedFrame>();

        // Each pass either removes bytes from the front or breaks, so the loop ends; bytes left
        // after a break wait for the next call.
        while (_receiveBuffer.Count > 0)
        {
            var start = FindNextCommandIndex(_receiveBuffer);
            if (start < 0)
            {
                // No known command byte anywhere, so everything buffered is treated as noise.
                _receiveBuffer.Clear();
                break;
            }

            if (start > 0)
            {
                _receiveBuffer.RemoveRange(0, start);
            }

            var command = _receiveBuffer[0];
            var length = TryResolveFrameLength(command, _receiveBuffer);
            // No candidate length parsed: either drop only the first byte and rescan, or stop and
            // wait for more bytes.
            if (length == 0)
            {
                if (ShouldDiscardUnparseablePrefix(command, _receiveBuffer))
                {
                    _receiveBuffer.RemoveAt(0);
                    continue;
                }

                break;
            }

            // The length has already passed a full trial parse in TryResolveFrameLength.
            var frame = _receiveBuffer.Take(length).ToArray();
            _receiveBuffer.RemoveRange(0, length);

            var parsed = ParseFrame(frame);
            if (parsed is not null)
            {
                frames.Add(parsed);
            }
        }

        return frames;
    }

    public static ColorimeterParsedFrame? ParseFrame(byte[] frame)
    {
        if (frame.Length == 0)
        {
            return null;
        }

        // Dispatches on the first byte; the length and tail checks inside each parser decide
        // validity, and null means not a frame.
        return frame[0] switch
        {
            0xc4 => ParseMeasureFrame(frame),
            0xc0 => ParseDeviceInfoFrame(frame),
            0xca => ParseCalibrationAckFrame(frame),
            0xc1 => ParseCalibrationValueFrame(frame),
            0xc2 => ParseFactoryResetAckFrame(frame),
            0xc5 or 0xc6 or 0xc7 => ParseFactoryResponseFrame(frame),
            _ => null
        };
    }

    private static byte[] CreateCommand(int length, byte command, int tailIndex, Action<byte[]>? fill = null)
    {
        // The fill runs before the tail byte is written, so a fill cannot overwrite the 0xff tail.
        var data = new byte[length];
        data[0] = command;
        fill?.Invoke(data);
        data[tailIndex] = 0xff;
        return data;
    }

    private static ColorimeterParsedFrame? ParseMeasureFrame(byte[] frame)
    {
        // A 62-byte measurement is accepted without the tail check; 52 and 64 bytes need 0xff at
        // the second-to-last byte.
        if (!IsValidMeasureLength(frame.Length) || !HasValidTailOrUsbMeasureLength(frame))
        {
            return null;
        }

        var sampleKind = frame[1] switch
        {
            0x01 => ColorimeterSampleKind.Standard,
            0x02 => ColorimeterSampleKind.Sample,
            _ => ColorimeterSampleKind.Unknown
        };

        // Eight float32 channels occupy bytes 6 through 37, followed by XYZ at 38-49 and, in 62-
        // and 64-byte frames, a second XYZ at 50-61.
        var spectrum = new double[8];
        for (var i = 0; i < spectrum.Length; i++)
        {
            spectrum[i] = ReadSingle(frame, 6 + (i * 4));
        }

        // Byte 3 is split into its top five bits and low three bits: 0x1A (26) gives 3 and 2.
        var lightType = new ColorimeterLightInfo(frame[3], frame[3] >> 3, frame[3] & 0x07);
        var secondXyz = frame.Length >= 62 ? ReadXyz(frame, 50) : (ColorimeterXyz?)null;

        return new ColorimeterMeasureFrame(
            frame[0],
            frame.Length,
            ReadOptionalByte(frame, 4),
            ReadOptionalByte(frame, 5),
            sampleKind,
            frame[1],
            lightType,
            spectrum,
            ReadXyz(frame, 38),
            secondXyz);
    }

    private static ColorimeterParsedFrame? ParseDeviceInfoFrame(byte[] frame)
    {
        // An 8-byte 0xc0 reply is the settings acknowledgement; unlike the other acks, it counts
        // byte 4 of 0x00 or 0x01 as success.
        if (frame.Length == 8 && HasValidTail(frame))
        {
            return new ColorimeterAckFrame(
                ColorimeterFrameKind.SettingsAck,
                frame[0],
                frame.Length,
                ReadOptionalByte(frame, 4),
                ReadOptionalByte(frame, 5),
                IsSuccessfulAckCode(ReadOptionalByte(frame, 4)));
        }

        // Only the 40-byte form has bytes 28 and 29; the 14- and 20-byte forms reuse bytes 8 and 7
        // for the last two values.
        if (frame.Length is 14 or 20 or 40 && HasValidTail(frame))
        {
            return new ColorimeterDeviceInfoFrame(
                frame[0],
                frame.Length,
                ReadOptionalByte(frame, 4),
                ReadOptionalByte(frame, 5),
                ReadOptionalByte(frame, 6),
                ReadOptionalByte(frame, 7),
                ReadOptionalByte(frame, 8),
                ReadOptionalByte(frame, 9),
                ReadOptionalByte(frame, 10),
                ReadOptionalByte(frame, 11),
                frame.Length >= 30 ? frame[28] : ReadOptionalByte(frame, 8),
                frame.Length >= 30 ? frame[29] : ReadOptionalByte(frame, 7));
        }

        return null;
    }

    private static ColorimeterParsedFrame? ParseCalibrationAckFrame(byte[] frame)
    {
        if (frame.Length != 8 || !HasValidTail(frame))
        {
            return null;
        }

        return new ColorimeterAckFrame(
            ColorimeterFrameKind.CalibrationAck,
            frame[0],
            frame.Length,
            ReadOptionalByte(frame, 4),
            ReadOptionalByte(frame, 5),
            ReadOptionalByte(frame, 4) == 0x01);
    }

    private static ColorimeterParsedFrame? ParseCalibrationValueFrame(byte[] frame)
    {
        if (frame.Length == 8 && HasValidTail(frame))
        {
            return new ColorimeterAckFrame(
                ColorimeterFrameKind.CalibrationWriteAck,
                frame[0],
                frame.Length,
                ReadOptionalByte(frame, 4),
                ReadOptionalByte(frame, 5),
                ReadOptionalByte(frame, 4) == 0x01);
        }

        if (frame.Length == 20 && HasValidTail(frame))
        {
            return new ColorimeterCalibrationValueFrame(
                frame[0],
                frame.Length,
                ReadOptionalByte(frame, 4),
                ReadOptionalByte(frame, 5),
                ReadXyz(frame, 6));
        }

        return null;
    }

    private static ColorimeterParsedFrame? ParseFactoryResetAckFrame(byte[] frame)
    {
        if (frame.Length != 8 || !HasValidTail(frame))
        {
            return null;
        }

        return new ColorimeterAckFrame(
            ColorimeterFrameKind.FactoryResetAck,
            frame[0],
            frame.Length,
            ReadOptionalByte(frame, 4),
            ReadOptionalByte(frame, 5),
            ReadOptionalByte(frame, 4) == 0x01);
    }

    private static ColorimeterParsedFrame? ParseFactoryResponseFrame(byte[] frame)
    {
        return ColorimeterFactoryProtocol.TryParseResponse(frame, out var factoryResponse)
            ? factoryResponse
            : null;
    }

    private static int FindNextCommandIndex(IReadOnlyList<byte> buffer)
    {
        for (var i = 0; i < buffer.Count; i++)
        {
            if (KnownCommands.Contains(buffer[i]))
            {
                return i;
            }
        }

        return -1;
    }

    private static int TryResolveFrameLength(byte command, IReadOnlyList<byte> buffer)
    {
        // A factory-protocol length is tried first; if it exceeds what is buffered, 0 is returned
        // so the caller waits rather than trying shorter lengths.
        var factoryFrameLength = ColorimeterFactoryProtocol.TryResolveResponseLength(buffer);
        if (factoryFrameLength > 0)
        {
            if (buffer.Count < factoryFrameLength)
            {
                return 0;
            }

            if (ParseFrame(buffer.Take(factoryFrameLength).ToArray()) is not null)
            {
                return factoryFrameLength;
            }
        }

        // Candidates are tried longest first and must pass a full parse, so the first length whose
        // bytes form a valid frame wins; lengths beyond the buffer are skipped.
        foreach (var length in GetCandidateLengths(command))
        {
            if (buffer.Count < length)
            {
                continue;
            }

            var candidate = buffer.Take(length).ToArray();
            if (ParseFrame(candidate) is not null)
            {
                return length;
            }
        }

        return 0;
    }

    private static bool ShouldDiscardUnparseablePrefix(byte command, IReadOnlyList<byte> buffer)
    {
        // With only the command byte buffered nothing can be decided, so the caller waits.
        if (buffer.Count < 2)
        {
            return false;
        }

        var second = buffer[1];
        // For factory codes, a second byte outside the listed sub-codes means this is not a real
        // frame start. For other commands the byte is dropped once the buffer holds the longest
        // candidate length and still nothing parsed, e.g. 0xc0 with 40 or more bytes.
        return command switch
        {
            0xc5 => second is not (0x81 or 0x82 or 0x83 or 0x84 or 0x85),
            0xc6 or 0xc7 => second is not (0x80 or 0x81 or 0x82),
            _ => GetCandidateLengths(command).Any() && buffer.Count >= GetCandidateLengths(command).Max()
        };
    }

    private static IEnumerable<int> GetCandidateLengths(byte command)
    {
        // Lengths in descending order; 0xc5-0xc7 have none and rely on ColorimeterFactoryProtocol.
        return command switch
        {
            0xc4 => [64, 62, 52],
            0xc0 => [40, 20, 14, 8],
            0xc1 => [20, 8],
            0xca => [8],
            0xc2 => [8],
            _ => Array.Empty<int>()
        };
    }

    private static bool IsValidMeasureLength(int length)
    {
        return length is 52 or 62 or 64;
    }

    private static bool HasValidTail(byte[] frame)
    {
        return frame.Length >= 2 && frame[^2] == 0xff;
    }

    private static bool HasValidTailOrUsbMeasureLength(byte[] frame)
    {
        return HasValidTail(frame) || frame.Length == 62;
    }

    private static bool IsSuccessfulAckCode(byte value)
    {
        return value is 0x00 or 0x01;
    }

    private static byte ToByteCode(int value, int min, int max)
    {
        return (byte)Math.Clamp(value, min, max);
    }

    private static ColorimeterXyz ReadXyz(byte[] frame, int offset)
    {
        return new ColorimeterXyz(
            ReadSingle(frame, offset),
            ReadSingle(frame, offset + 4),
            ReadSingle(frame, offset + 8));
    }

    private static double ReadSingle(byte[] frame, int offset)
    {
        // Reads a little-endian IEEE float32 and widens it to double.
        return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(offset, 4)));
    }

    private static void WriteSingle(byte[] frame, int offset, double value)
    {
        // The double is narrowed to float32, so precision beyond single precision is lost.
        var bits = BitConverter.SingleToInt32Bits((float)value);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(offset, 4), bits);
    }

    private static byte ReadOptionalByte(byte[] frame, int offset)
    {
        // Offsets past the end read as 0 instead of throwing.
        return offset < frame.Length ? frame[offset] : (byte)0;
    }
}
