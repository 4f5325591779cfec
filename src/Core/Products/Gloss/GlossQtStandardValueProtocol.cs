/*
 * Builds and recognises QT frames. A frame is 0x55, command, subcommand, total length, a payload
 * from offset 4, then a big-endian CRC-16 over all preceding bytes. BuildFrame is the single
 * encoder behind the read, calibration and parameter-write commands. TryParseLengthPrefixedFrame
 * and ParseTailTerminatedFrame turn raw bytes from the stream parser into frames, and the Is*
 * helpers classify replies by command byte and fixed body offsets.
 */
using System.Buffers.Binary;
using System.Text;

namespace 光泽度Pro.Core.Products.Gloss;

/// <summary>
/// QT 协议命令的编码和识别逻辑。
/// </summary>
public static class GlossQtStandardValueProtocol
{
    public const byte CmdReadParams = 0xD1;
    public const byte CmdWriteParams = 0xD0;
    public const byte CmdStandardCalibration = 0xC2;
    private const byte Head = 0x55;
    private const int MinFrameLength = 6;

    /// <summary>
    /// 构造读取设备参数的指令。
    /// </summary>
    public static byte[] BuildReadParamsCommand()
    {
        // Produces 11 bytes: 55 D1 01 0B, five zero bytes, then the CRC in bytes 9 and 10.
        return BuildFrame(CmdReadParams, 0x01, totalLength: 0x0B, payloadOffset: 0x04);
    }

    /// <summary>
    /// 构造标准偏差校准指令。
    /// </summary>
    public static byte[] BuildStandardCalibrationCommand()
    {
        return BuildFrame(CmdStandardCalibration, 0x00, totalLength: 0x0B, payloadOffset: 0x04);
    }

    /// <summary>
    /// 用指定负载组装 QT 数据帧，并自动补齐 CRC。
    /// </summary>
    public static byte[] BuildFrame(
        byte command,
        byte subCommand,
        byte[]? payload = null,
        int? totalLength = null,
        int payloadOffset = 0x04)
    {
        payload ??= [];
        if (payloadOffset < 0x04)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadOffset), "Payload offset must be at least 4.");
        }

        // Without totalLength the frame is header plus payload plus CRC. With it, the bytes
        // between payload and CRC stay zero, which is how fixed-size commands with short or empty
        // payloads are padded.
        var length = totalLength ?? payloadOffset + payload.Length + 2;
        // The length is stored in one byte, and a frame needs at least a header plus a CRC, hence
        // the 6..255 range.
        if (length is < MinFrameLength or > 0xFF)
        {
            throw new ArgumentOutOfRangeException(nameof(totalLength), "QT frame length must be between 6 and 255.");
        }

        if (payloadOffset + payload.Length > length - 2)
        {
            throw new ArgumentException("Payload does not fit before CRC.", nameof(payload));
        }

        var frame = new byte[length];
        frame[0] = Head;
        frame[1] = command;
        frame[2] = subCommand;
        frame[3] = (byte)length;
        Array.Copy(payload, 0, frame, payloadOffset, payload.Length);

        // The CRC covers the header and payload and is written high byte first, matching the
        // big-endian read in TryParseLengthPrefixedFrame.
        var crc = CalculateCrc16Ccitt(frame.AsSpan(0, length - 2));
        frame[length - 2] = (byte)(crc >> 8);
        frame[length - 1] = (byte)(crc & 0xFF);
        return frame;
    }

    /// <summary>
    /// 将用户输入的 0..999.00 光泽值编码为设备参数。
    /// </summary>
    public static uint EncodeStandardValue(double standardValue)
    {
        if (double.IsNaN(standardValue) || double.IsInfinity(standardValue))
        {
            throw new ArgumentOutOfRangeException(nameof(standardValue), "Standard value must be a finite number.");
        }

        // Out-of-range input is clamped, not rejected. For example, 1000 becomes 99900, -5 becomes
        // 0, and 85.5 becomes 8550 hundredths.
        var clamped = Math.Clamp(standardValue, 0d, 999d);
        return (uint)Math.Round(clamped * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// 判断写参数成功回复。
    /// </summary>
    public static bool IsSuccessAck(GlossQtFrame frame, byte expectedCommand)
    {
        if (frame.Command != expectedCommand)
        {
            return false;
        }

        // A SaveOK or ReadOK text reply counts as success without checking the result byte.
        if (IsTextAck(frame))
        {
            return true;
        }

        const int resultOffset = 0x05;
        return frame.Body.Length > resultOffset && frame.Body[resultOffset] == 0x01;
    }

    /// <summary>
    /// 判断标准偏差校准回复：body[4]==0x10 时返回待机提示，回复不完整也按失败处理。
    /// </summary>
    public static bool IsStandardCalibrationSuccess(GlossQtFrame frame)
    {
        const int statusOffset = 0x04;
        const byte pendingStatus = 0x10;
        return frame.Command == CmdStandardCalibration
            && frame.Body.Length > statusOffset
            && frame.Body[statusOffset] != pendingStatus;
    }

    /// <summary>
    /// 判断文本型确认帧（如 SaveOK、ReadOK）。
    /// </summary>
    public static bool IsTextAck(GlossQtFrame frame)
    {
        return ContainsAscii(frame.Body, "SaveOK") || ContainsAscii(frame.Body, "ReadOK");
    }

    internal static bool TryParseLengthPrefixedFrame(ReadOnlySpan<byte> data, out GlossQtFrame? frame)
    {
        frame = null;
        if (data.Length < MinFrameLength || data[0] != Head)
        {
            return false;
        }

        var declaredLength = data[3];
        if (declaredLength < MinFrameLength || data.Length < declaredLength)
        {
            return false;
        }

        // Returns true even when the CRC does not match, so callers must check CrcValid, as the
        // stream parser does.
        var raw = data[..declaredLength].ToArray();
        var expectedCrc = CalculateCrc16Ccitt(raw.AsSpan(0, declaredLength - 2));
        var actualCrc = BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(declaredLength - 2, 2));

        frame = new GlossQtFrame(raw[1], raw[2], raw, raw, expectedCrc == actualCrc);
        return true;
    }

    internal static GlossQtFrame ParseTailTerminatedFrame(ReadOnlySpan<byte> data)
    {
        var raw = data.ToArray();
        // CrcValid is null because this format carries no checksum. At least three bytes are
        // needed for the command and subcommand reads.
        return new GlossQtFrame(raw[1], raw[2], raw, raw, null);
    }

    private static ushort CalculateCrc16Ccitt(ReadOnlySpan<byte> data)
    {
        // Uses initial value 0xFFFF, polynomial 0x1021, most-significant bit first and no final
        // XOR.
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= (ushort)(value << 8);
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0
                    ? (ushort)((crc << 1) ^ 0x1021)
                    : (ushort)(crc << 1);
            }
        }

        return crc;
    }

    private static bool ContainsAscii(byte[] body, string value)
    {
        // The whole body is decoded, so a marker anywhere in the frame, including header or CRC
        // bytes, is matched.
        var text = Encoding.ASCII.GetString(body);
        return text.Contains(value, StringComparison.Ordinal);
    }
}
