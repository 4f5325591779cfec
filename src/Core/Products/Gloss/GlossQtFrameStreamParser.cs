/*
 * Rebuilds QT frames from serial chunks that may split or merge frames, keeping unconsumed bytes
 * between Feed calls. Each frame starts with 0x55, and byte 3 picks the format. A value of 6 or
 * more means a length-prefixed frame ending in a CRC. Anything smaller means an older frame
 * terminated by three 0xFF bytes.
 */
namespace 光泽度Pro.Core.Products.Gloss;

/// <summary>
/// QT 流解析器，向下兼容无 CRC 的短格式 D0 D1 响应。
/// </summary>
public sealed class GlossQtFrameStreamParser
{
    private const byte Head = 0x55;
    private const int MinFrameLength = 6;
    private readonly List<byte> _buffer = [];

    public void Clear()
    {
        _buffer.Clear();
    }

    public IReadOnlyList<GlossQtFrame> Feed(byte[] data)
    {
        var frames = new List<GlossQtFrame>();
        _buffer.AddRange(data);

        while (true)
        {
            // Bytes before the next 0x55 cannot start a frame and are dropped. If there is no 0x55
            // at all, the whole buffer is discarded.
            var start = _buffer.IndexOf(Head);
            if (start < 0)
            {
                _buffer.Clear();
                break;
            }

            if (start > 0)
            {
                _buffer.RemoveRange(0, start);
            }

            if (_buffer.Count < 4)
            {
                break;
            }

            var declaredLength = _buffer[3];
            if (declaredLength >= MinFrameLength)
            {
                if (_buffer.Count < declaredLength)
                {
                    break;
                }

                // Frames that fail the CRC are not returned. Dropping only the head byte lets the
                // search resume at the next 0x55 inside the rejected data.
                if (GlossQtStandardValueProtocol.TryParseLengthPrefixedFrame(_buffer.GetRange(0, declaredLength).ToArray(), out var parsed) && parsed!.CrcValid == true)
                {
                    frames.Add(parsed!);
                    _buffer.RemoveRange(0, declaredLength);
                    // Up to three 0xFF bytes may follow a CRC frame. They are stripped here so
                    // they are not scanned as the start of the next frame.
                    RemoveTailBytes();
                }
                else
                {
                    _buffer.RemoveAt(0);
                }

                continue;
            }

            var end = FindTailIndex();
            if (end < 0)
            {
                break;
            }

            // Data shorter than six bytes before the terminator is discarded together with the
            // terminator.
            if (end >= MinFrameLength)
            {
                var raw = _buffer.GetRange(0, end).ToArray();
                frames.Add(GlossQtStandardValueProtocol.ParseTailTerminatedFrame(raw));
            }

            _buffer.RemoveRange(0, end + 3);
        }

        return frames;
    }

    private int FindTailIndex()
    {
        for (var i = 0; i + 2 < _buffer.Count; i++)
        {
            if (_buffer[i] == 0xFF && _buffer[i + 1] == 0xFF && _buffer[i + 2] == 0xFF)
            {
                return i;
            }
        }

        return -1;
    }

    private void RemoveTailBytes()
    {
        const int tailSize = 3;
        for (var i = 0; _buffer.Count > 0 && _buffer[0] == 0xFF && i < tailSize; i++)
        {
            _buffer.RemoveAt(0);
        }
    }
}
