/*
 * Parses the 0xD1 parameter reply into a standard value, serial number and model. It also keeps a
 * 93-byte copy of that reply, so a 0xD0 write can resend every other parameter unchanged.
 * FromReadParamsFrame checks the frame and is the only way to create an instance. The constructor
 * decodes the fields once, and BuildWriteStandardValueCommand later reuses the stored bytes with
 * only the standard value replaced.
 */
using System.Buffers.Binary;
using System.Text;

namespace 光泽度Pro.Core.Products.Gloss;

/// <summary>
/// QT 设备参数解析器，从 D1 回复中提取机型、序列号和标准值。
/// </summary>
public sealed class GlossQtDeviceParameters
{
    private const int FrameLength = 0x5D;
    private const int PayloadOffset = 0x04;
    private const int WritePayloadLength = 0x57;
    private const int SerialOffset = 0x07;
    private const int SerialLength = 10;
    private const int ModelOffset = 0x18;
    private const int ModelLength = 15;
    private const int StandardValueOffset = 0x2C;
    private const int StandardValuePayloadOffset = 0x28;
    /// <summary>
    /// Copy of the first 93 bytes of the reply. It is never modified after construction, so every
    /// write starts from the values the device reported.
    /// </summary>
    private readonly byte[] _body;

    private GlossQtDeviceParameters(byte[] body)
    {
        _body = body;
        // The value is stored in hundredths as a little-endian 32-bit integer at byte 44, so raw
        // 8550 decodes to 85.5.
        var standardValueRaw = BinaryPrimitives.ReadUInt32LittleEndian(_body.AsSpan(StandardValueOffset, 4));
        StandardValue = standardValueRaw / 100d;
        SerialNumber = ReadAscii(_body, SerialOffset, SerialLength);
        Model = ReadAscii(_body, ModelOffset, ModelLength);
    }

    public double StandardValue { get; }
    public string SerialNumber { get; }
    public string Model { get; }

    /// <summary>
    /// 转为公共标准值记录。
    /// </summary>
    public GlossStandardValueInfo ToInfo()
    {
        return new GlossStandardValueInfo(StandardValue, SerialNumber, Model);
    }

    /// <summary>
    /// 从 0xD1 回复帧解析出设备参数。
    /// </summary>
    public static GlossQtDeviceParameters FromReadParamsFrame(GlossQtFrame frame)
    {
        if (frame.Command != GlossQtStandardValueProtocol.CmdReadParams)
        {
            throw new InvalidOperationException("Unexpected device-parameter response command.");
        }

        if (GlossQtStandardValueProtocol.IsTextAck(frame))
        {
            throw new InvalidOperationException("Device returned an acknowledgement instead of parameter data.");
        }

        // 93 bytes are required because the write frame copies bytes 4 through 90, and the fields
        // read here end at byte 47. Longer bodies are cut to 93.
        if (frame.Body.Length < FrameLength)
        {
            throw new InvalidOperationException("Device-parameter response is too short.");
        }

        var writeFrameBase = new byte[FrameLength];
        Array.Copy(frame.Body, writeFrameBase, FrameLength);

        return new GlossQtDeviceParameters(writeFrameBase);
    }

    /// <summary>
    /// 写入标准值需要完整保留设备返回的 body，并按 D1 -> D0 前移四位后修改 body[40..43]。
    /// </summary>
    public byte[] BuildWriteStandardValueCommand(double standardValue)
    {
        var payload = new byte[WritePayloadLength];
        // Payload byte 0 is body byte 4, so payload offset 40 below is body byte 44, the same
        // place the constructor reads the standard value from.
        Array.Copy(_body, PayloadOffset, payload, 0, payload.Length);

        var encoded = GlossQtStandardValueProtocol.EncodeStandardValue(standardValue);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(StandardValuePayloadOffset, 4), encoded);

        // The 87 payload bytes at offset 4 fill bytes 4 to 90 of the 93-byte frame, leaving
        // exactly bytes 91 and 92 for the CRC.
        return GlossQtStandardValueProtocol.BuildFrame(
            GlossQtStandardValueProtocol.CmdWriteParams,
            0x01,
            payload,
            totalLength: FrameLength,
            payloadOffset: PayloadOffset);
    }

    private static string ReadAscii(byte[] data, int offset, int length)
    {
        if (offset >= data.Length)
        {
            return string.Empty;
        }

        var actualLength = Math.Min(length, data.Length - offset);
        // Fields are padded with NUL or space bytes, and trailing padding is trimmed. A field that
        // runs past the end of the data gives a shorter or empty string instead of an exception.
        return Encoding.ASCII.GetString(data, offset, actualLength).TrimEnd('\0', ' ');
    }
}
