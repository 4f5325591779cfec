/*
 * Reassembles and builds device frames in three wire formats: the 5A A5 payload frame, the ESP32
 * V3 AA 55 frame and the fixed-length ESP32 legacy AA frame. ReceiveData appends incoming bytes to
 * a shared buffer under a lock, skips to the next possible header and tries each parser in turn.
 * Each parser either consumes a complete valid frame, drops one byte on a bad checksum or tail, or
 * declines. Incomplete frames stay buffered for the next call. The Pack methods build outgoing
 * frames with the same additive checksum used to validate incoming ones.
 */
namespace 光泽度Pro.Core.Protocols;

public abstract class DeviceProtocolBase : IDisposable
{
    /// <summary>
    /// Holds unconsumed bytes across ReceiveData calls and also serves as the lock object, so
    /// parsing and ClearReceiveBuffer never interleave.
    /// </summary>
    private readonly List<byte> _receiveBuffer = new();
    private const byte LegacyHeader1 = 0x5A;
    private const byte LegacyHeader2 = 0xA5;
    private const byte LegacyTail = 0xED;
    private const byte Esp32Header = 0xAA;
    private const byte Esp32V3Header2 = 0x55;
    private const byte Esp32LegacyTail1 = 0xFF;
    private const byte Esp32LegacyTail2 = 0x00;
    private bool _disposed;

    // 从原始串口数据解析出所有完整的协议帧。
    public List<ProtocolFrame> ReceiveData(byte[] rawBytes)
    {
        var validFrames = new List<ProtocolFrame>();

        lock (_receiveBuffer)
        {
            _receiveBuffer.AddRange(rawBytes);

            // Fewer than 5 bytes cannot hold any frame, so they are left for the next call.
            while (_receiveBuffer.Count >= 5) // 5 是最小帧长度
            {
                var headerIndex = FindNextHeaderIndex();
                if (headerIndex < 0)
                {
                    // With no header anywhere, everything is discarded. That includes a trailing
                    // lone 0x5A, because a 5A header is only recognised when A5 follows it.
                    _receiveBuffer.Clear();
                    break;
                }

                if (headerIndex > 0)
                {
                    _receiveBuffer.RemoveRange(0, headerIndex);
                }

                // If a V3 frame is still arriving, the loop stops before the AA legacy parser
                // runs, so that parser cannot misread the partial V3 bytes as an 8-byte legacy
                // frame.
                if (TryReadLegacy5AA5(validFrames)) continue;
                if (TryReadEsp32V3(validFrames)) continue;
                if (IsIncompleteEsp32V3FrameAtStart()) break;
                if (TryReadEsp32Legacy(validFrames)) continue;

                // A known header at the start that no parser could finish means its frame is
                // incomplete, so parsing waits for more bytes.
                if (_receiveBuffer.Count < 2 || IsKnownHeaderAtStart()) break;
                _receiveBuffer.RemoveAt(0);
            }
        }

        return validFrames;
    }

    // 5AA5 负载帧: [5A A5 Cmd Len Data CRC ED]
    public byte[] PackFrame(byte cmd, byte[]? data = null)
    {
        data ??= Array.Empty<byte>();
        var dataLen = (byte)data.Length;
        var frame = new List<byte> { LegacyHeader1, LegacyHeader2, cmd, dataLen };
        frame.AddRange(data);

        // The checksum covers Cmd, Len and the data, but not the two header bytes. For example,
        // cmd 0x01 with data [0x02] sums to 0x01+0x01+0x02 = 0x04, which gives 5A A5 01 01 02 04
        // ED.
        var dataForChecksum = frame.GetRange(2, 2 + dataLen).ToArray();
        var checksum = CalculateChecksum(dataForChecksum, 0, dataForChecksum.Length);
        frame.Add(checksum);
        frame.Add(LegacyTail);

        return frame.ToArray();
    }

    // ESP32 V3 帧: [AA 55 Cmd Len Data CRC], CRC 覆盖前面所有字节
    public byte[] PackEsp32V3Frame(byte cmd, byte[]? data = null)
    {
        data ??= Array.Empty<byte>();
        // Rejecting more than 255 bytes keeps the one-byte Len field equal to the real data
        // length.
        if (data.Length > 255)
            throw new ArgumentException("ESP32 V3 frame data is limited to 255 bytes.", nameof(data));

        var frame = new List<byte>
        {
            Esp32Header,
            Esp32V3Header2,
            cmd,
            (byte)data.Length,
        };
        frame.AddRange(data);
        // The checksum covers header, Cmd, Len and data. For example, cmd 0x10 with no data gives
        // AA+55+10+00 = 0x10F, which is stored as 0x0F.
        frame.Add(CalculateChecksum(frame.ToArray(), 0, frame.Count));

        return frame.ToArray();
    }

    // ESP32 旧固件帧: [AA Cmd Param0 Param1 Param2 CRC FF 00]，CRC 只覆盖前 5 字节。
    public byte[] PackEsp32LegacyCommand(byte cmd, byte[]? data = null)
    {
        data ??= Array.Empty<byte>();

        var frame = new byte[8];
        frame[0] = Esp32Header;
        frame[1] = cmd;
        // At most three data bytes are copied. Missing ones stay zero and extra ones are ignored,
        // so the frame is always 8 bytes.
        Array.Copy(data, 0, frame, 2, Math.Min(3, data.Length));
        frame[5] = CalculateChecksum(frame, 0, 5);
        frame[6] = Esp32LegacyTail1;
        frame[7] = Esp32LegacyTail2;
        return frame;
    }

    public byte CalculateChecksum(byte[] data, int start, int length)
    {
        var sum = 0;
        // The end is clamped to the array length, so an overlong length reads only the bytes that
        // exist. The int sum is then reduced modulo 256.
        var end = Math.Min(start + length, data.Length);
        for (var i = start; i < end; i++)
        {
            sum += data[i];
        }

        return (byte)(sum & 0xFF);
    }

    protected void ClearReceiveBuffer()
    {
        lock (_receiveBuffer)
        {
            _receiveBuffer.Clear();
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only the first call clears the buffer, so repeated Dispose calls do nothing.
        if (_disposed) return;
        if (disposing)
        {
            ClearReceiveBuffer();
        }

        _disposed = true;
    }

    private int FindNextHeaderIndex()
    {
        for (var i = 0; i < _receiveBuffer.Count; i++)
        {
            // A lone 0xAA counts as a header because both ESP32 formats start with it, while 0x5A
            // counts only when A5 follows it.
            if (_receiveBuffer[i] == Esp32Header) return i;
            if (i + 1 < _receiveBuffer.Count && _receiveBuffer[i] == LegacyHeader1 && _receiveBuffer[i + 1] == LegacyHeader2)
            {
                return i;
            }
        }

        return -1;
    }

    private bool IsKnownHeaderAtStart()
    {
        if (_receiveBuffer[0] == Esp32Header) return true;
        return _receiveBuffer.Count >= 2 && _receiveBuffer[0] == LegacyHeader1 && _receiveBuffer[1] == LegacyHeader2;
    }

    private bool TryReadLegacy5AA5(List<ProtocolFrame> validFrames)
    {
        if (_receiveBuffer.Count < 6 || _receiveBuffer[0] != LegacyHeader1 || _receiveBuffer[1] != LegacyHeader2) return false;

        var cmd = _receiveBuffer[2];
        var dataLen = _receiveBuffer[3];
        // The frame is header(2) + Cmd + Len + data + CRC + tail, so Len 3 means 9 bytes.
        // Returning false while it is short leaves the loop to wait.
        var frameLen = 6 + dataLen;
        if (_receiveBuffer.Count < frameLen) return false;

        var tail = _receiveBuffer[frameLen - 1];
        var crc = _receiveBuffer[frameLen - 2];
        var dataForCrc = _receiveBuffer.GetRange(2, 2 + dataLen).ToArray();
        var calcCrc = CalculateChecksum(dataForCrc, 0, dataForCrc.Length);
        if (tail == LegacyTail && crc == calcCrc)
        {
            var data = _receiveBuffer.GetRange(4, dataLen).ToArray();
            validFrames.Add(new ProtocolFrame(cmd, data, DeviceFrameProtocol.Legacy5AA5));
            _receiveBuffer.RemoveRange(0, frameLen);
        }
        else
        {
            // On a bad tail or checksum, only the first byte is dropped, so a real header inside
            // the rejected span can still be found.
            _receiveBuffer.RemoveAt(0);
        }

        return true;
    }

    private bool TryReadEsp32V3(List<ProtocolFrame> validFrames)
    {
        if (_receiveBuffer.Count < 5 || _receiveBuffer[0] != Esp32Header || _receiveBuffer[1] != Esp32V3Header2) return false;

        var cmd = _receiveBuffer[2];
        var dataLen = _receiveBuffer[3];
        // The frame is header(2) + Cmd + Len + data + CRC, so Len 0 means 5 bytes.
        var frameLen = 5 + dataLen;
        if (_receiveBuffer.Count < frameLen) return false;

        var receivedCrc = _receiveBuffer[frameLen - 1];
        // The CRC covers every byte before it, including both header bytes.
        var dataForCrc = _receiveBuffer.GetRange(0, frameLen - 1).ToArray();
        var calcCrc = CalculateChecksum(dataForCrc, 0, dataForCrc.Length);
        if (receivedCrc == calcCrc)
        {
            var data = _receiveBuffer.GetRange(4, dataLen).ToArray();
            validFrames.Add(new ProtocolFrame(cmd, data, DeviceFrameProtocol.Esp32V3AA55));
            _receiveBuffer.RemoveRange(0, frameLen);
        }
        else
        {
            _receiveBuffer.RemoveAt(0);
        }

        return true;
    }

    private bool IsIncompleteEsp32V3FrameAtStart()
    {
        if (_receiveBuffer.Count < 4 || _receiveBuffer[0] != Esp32Header || _receiveBuffer[1] != Esp32V3Header2) return false;

        var dataLen = _receiveBuffer[3];
        var frameLen = 5 + dataLen;
        return _receiveBuffer.Count < frameLen;
    }

    private bool TryReadEsp32Legacy(List<ProtocolFrame> validFrames)
    {
        // Eight bytes, the shortest legacy frame, must be present before the command-specific
        // length is even looked up.
        if (_receiveBuffer.Count < 8 || _receiveBuffer[0] != Esp32Header) return false;

        var cmd = _receiveBuffer[1];
        var frameLength = GetEsp32LegacyFrameLength(cmd);
        if (_receiveBuffer.Count < frameLength) return false;

        // The frame ends with the checksum and then FF 00. For a 14-byte 0xA0 frame, the checksum
        // is at index 11 and covers indices 0 to 10.
        var checksumIndex = frameLength - 3;
        var tailIndex = frameLength - 2;
        var hasTail = _receiveBuffer[tailIndex] == Esp32LegacyTail1 && _receiveBuffer[tailIndex + 1] == Esp32LegacyTail2;
        var receivedChecksum = _receiveBuffer[checksumIndex];
        var dataForChecksum = _receiveBuffer.GetRange(0, checksumIndex).ToArray();
        var calculatedChecksum = CalculateChecksum(dataForChecksum, 0, dataForChecksum.Length);

        if (hasTail && receivedChecksum == calculatedChecksum)
        {
            // Value bytes lie between Cmd and the checksum: the frame length minus the header,
            // Cmd, checksum and two tail bytes, for example 3 bytes in an 8-byte frame.
            var valueLength = frameLength - 5;
            var data = _receiveBuffer.GetRange(2, valueLength).ToArray();
            validFrames.Add(new ProtocolFrame(cmd, data, DeviceFrameProtocol.Esp32LegacyAA));
            _receiveBuffer.RemoveRange(0, frameLength);
        }
        else
        {
            _receiveBuffer.RemoveAt(0);
        }

        return true;
    }

    private static int GetEsp32LegacyFrameLength(byte cmd)
    {
        // Commands 0xA0 and 0xD1 use longer fixed frames, and every other command uses the 8-byte
        // form that PackEsp32LegacyCommand builds.
        return cmd switch
        {
            0xA0 => 14,
            0xD1 => 100,
            _ => 8,
        };
    }
}
