// 设备替身（stand-in）：在一个串口上扮演一台光泽度仪、反射率仪、色差仪或透光率仪，供程序在没有真表时搜索、连接、
// 测量和标准板定标。Linux 上用 socat 造的伪终端对的一端，Windows 上用 com0com 虚拟串口对的一端（见 README「Stand-ins」）。
// 产品、型号、序列号和读数来自命令行；每个回复都由收到的指令和设备自身的状态算出（写入的标准板值就是之后 D1 读回的值）。
// 认不出的字节（例如别的产品的握手）一律丢弃、不作答，与真表一样。帧格式按程序自己的协议代码。
//
// 用法：DeviceStandIn <端口> <gloss|reflectance|colorimeter|transmittance> [--model 型号] [--serial 序列号] [--standard 标准板值] [读数键=值 ...]
// 读数键：光泽度 20/60/85（GU）；反射率 R（%）；色差仪 X/Y/Z；透光率 visible/infrared/ultraviolet（%）。

using System.Buffers.Binary;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace DeviceStandIn;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };

        try
        {
            await StandInDevice.RunAsync(args, cts.Token);
            return 0;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or IndexOutOfRangeException)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine("用法：DeviceStandIn <端口> <gloss|reflectance|colorimeter|transmittance> [--model 型号] [--serial 序列号] [--standard 标准板值] [读数键=值 ...]");
            return 2;
        }
    }
}

public sealed class StandInDevice
{
    private static readonly string[] Products = { "gloss", "reflectance", "colorimeter", "transmittance" };
    private static readonly string[] TglChannels = { "visible", "infrared", "ultraviolet" };
    private static readonly string[] ColorimeterModels =
    {
        "BSL-10", "BSL-20", "BSL-30", "BSY-10", "BSY-20", "BSY-30",
        "BSL-101", "BSL-201", "BSL-301", "BSY-101", "BSY-201", "BSY-301"
    };

    private readonly string _product;
    private readonly string _model;
    private readonly string _serial;
    private readonly IReadOnlyDictionary<string, double> _readings;
    private readonly List<byte> _buffer = new();
    private readonly byte[] _qtParams = new byte[0x5D];                // 光泽 QT 参数块，D1 回复即此块
    private readonly byte[] _colorSettings = { 0, 5, 1, 5, 0, 2 };     // 色空间、光源、观察者、第二光源、第二观察者、色差公式
    private byte _colorLanguage;
    private int _batteryPercent = 100;

    private StandInDevice(string product, string model, string serial, double standardValue, IReadOnlyDictionary<string, double> readings)
    {
        _product = product;
        _model = model;
        _serial = serial;
        _readings = readings;
        WriteAscii(_qtParams, 7, 10, serial);
        WriteAscii(_qtParams, 24, 15, model);
        BinaryPrimitives.WriteUInt32LittleEndian(_qtParams.AsSpan(44), (uint)Math.Round(standardValue * 100));
    }

    /// <summary>
    /// 按命令行参数打开端口，返回在其上作答、直到取消的任务。
    /// </summary>
    public static Task RunAsync(string[] args, CancellationToken token)
    {
        if (args.Length < 2 || !Products.Contains(args[1].ToLowerInvariant()))
        {
            throw new ArgumentException("需要端口和产品（gloss、reflectance、colorimeter、transmittance）");
        }

        string model = "", serial = "";
        double standardValue = 0;
        var readings = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        for (var i = 2; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--model": model = args[++i]; break;
                case "--serial": serial = args[++i]; break;
                case "--standard": standardValue = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                default:
                    var pair = args[i].Split('=', 2);
                    readings[pair[0]] = double.Parse(pair[1], CultureInfo.InvariantCulture);
                    break;
            }
        }

        var device = new StandInDevice(args[1].ToLowerInvariant(), model, serial, standardValue, readings);
        var port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
        port.Open();
        return Task.Factory.StartNew(() =>
        {
            using (port)
            {
                device.Serve(port, token);
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void Serve(SerialPort port, CancellationToken token)
    {
        var chunk = new byte[512];
        while (!token.IsCancellationRequested)
        {
            int read;
            try
            {
                read = port.Read(chunk, 0, chunk.Length);
            }
            catch (TimeoutException)
            {
                continue;
            }

            foreach (var reply in Feed(chunk.AsSpan(0, read)))
            {
                port.Write(reply, 0, reply.Length);
            }
        }
    }

    /// <summary>
    /// 收下字节，返回对其中完整指令的回复；未收全的帧留到下次。
    /// </summary>
    private List<byte[]> Feed(ReadOnlySpan<byte> data)
    {
        _buffer.AddRange(data.ToArray());
        var replies = new List<byte[]>();
        while (_buffer.Count > 0)
        {
            var taken = _product switch
            {
                "colorimeter" => TakeColorimeter(replies),
                "transmittance" => TakeTgl(replies),
                _ => TakeGloss(replies)
            };
            if (taken == 0)
            {
                break;
            }

            _buffer.RemoveRange(0, taken);
        }

        return replies;
    }

    // ---- 光泽度 / 反射率：V3 帧 AA 55 cmd len data sum；QT 帧 55 cmd sub len … crcHi crcLo ----

    private int TakeGloss(List<byte[]> replies)
    {
        var b = _buffer;
        if (b[0] != 0xAA)
        {
            var taken = TakeCcittFrame(command => command is 0xD1 or 0xD0 or 0xC2, out var qtFrame);
            if (qtFrame != null)
            {
                replies.Add(AnswerQt(qtFrame));
            }

            return taken;
        }

        if (b.Count < 4)
        {
            return 0;
        }

        if (b[1] != 0x55)
        {
            return 1;
        }

        var length = 5 + b[3];
        if (b.Count < length)
        {
            return 0;
        }

        if ((byte)b.Take(length - 1).Sum(x => x) != b[length - 1])
        {
            return 1;
        }

        if (b[2] == 0x31)
        {
            replies.Add(V3Frame(0x31, GlossIdentity()));
        }
        else if (b[2] == 0x01)
        {
            replies.AddRange(GlossReadings());
        }

        return length;
    }

    private byte[] GlossIdentity()
    {
        var data = new byte[31];
        data[5] = GlossProductType();
        WriteAscii(data, 6, 10, _serial);
        WriteAscii(data, 16, 15, _model);
        return data;
    }

    // 光泽度仪的产品类型由它有读数的角度决定（18 20°、20 60°、22 85°、28 20/60、29 20/85、30 60/85、31 三角度）；反射率仪 0x1B。
    private byte GlossProductType()
    {
        if (_product == "reflectance")
        {
            return 0x1B;
        }

        var mask = (_readings.ContainsKey("20") ? 1 : 0) | (_readings.ContainsKey("60") ? 2 : 0) | (_readings.ContainsKey("85") ? 4 : 0);
        return mask switch { 1 => 18, 2 => 20, 4 => 22, 3 => 28, 5 => 29, 6 => 30, _ => 31 };
    }

    // 每个角度一帧 0x01：原始 AD（大端）、值×10（大端）、角度序号 0=20° 1=60° 2=85°。
    private IEnumerable<byte[]> GlossReadings()
    {
        var angles = _product == "reflectance" ? new[] { ("R", 1) } : new[] { ("20", 0), ("60", 1), ("85", 2) };
        foreach (var (key, index) in angles)
        {
            if (!_readings.TryGetValue(key, out var value))
            {
                continue;
            }

            var data = new byte[7];
            // This stub measures nothing. The raw AD word is the given reading times 40, capped at
            // 65535, and the value word is the reading times 10, so 95.3 GU sends raw 3812 and
            // value 953. A real meter sends its sensor's AD count.
            BinaryPrimitives.WriteUInt16BigEndian(data, (ushort)Math.Min(ushort.MaxValue, Math.Round(value * 40)));
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)Math.Round(value * 10));
            data[6] = (byte)index;
            yield return V3Frame(0x01, data);
        }
    }

    private byte[] AnswerQt(byte[] frame)
    {
        switch (frame[1])
        {
            case 0xD1:
                return CcittFrame(0xD1, 0x01, _qtParams[4..^2]);
            case 0xD0:
                var accepted = frame.Length == _qtParams.Length;
                if (accepted)
                {
                    Array.Copy(frame, 4, _qtParams, 4, _qtParams.Length - 6);
                }

                return CcittFrame(0xD0, 0x01, new byte[] { 0, (byte)(accepted ? 1 : 0) });
            // Any C2 frame gets the completion reply at once and no stored value changes. A real
            // meter first measures its standard plate.
            default:
                // C2 标准板定标：[4] 为 0 表示完成（0x10 表示待机）
                return CcittFrame(0xC2, 0x00, new byte[] { 0 });
        }
    }

    private static byte[] V3Frame(byte command, byte[] data)
    {
        var frame = new byte[5 + data.Length];
        frame[0] = 0xAA;
        frame[1] = 0x55;
        frame[2] = command;
        frame[3] = (byte)data.Length;
        data.CopyTo(frame, 4);
        frame[^1] = (byte)frame.Take(frame.Length - 1).Sum(x => x);
        return frame;
    }

    // ---- 色差仪：原始定长指令，或 USB 包装 55 + 原始 + CRC-16/MODBUS（高字节在前）；回复一律原始 ----

    private int TakeColorimeter(List<byte[]> replies)
    {
        var b = _buffer;
        var wrapped = b[0] == 0x55 ? 1 : 0;
        if (b.Count < wrapped + 2)
        {
            return 0;
        }

        var length = b[wrapped] switch
        {
            0xC0 => b[wrapped + 1] == 0x01 ? 14 : 40,
            0xC4 => 20,
            0xCA => 8,
            0xC6 => 9,
            _ => 0
        };
        if (length == 0)
        {
            return 1;
        }

        if (b.Count < length + 3 * wrapped)
        {
            return 0;
        }

        var command = b.GetRange(wrapped, length).ToArray();
        if (command[^2] != 0xFF)
        {
            return 1;
        }

        if (wrapped == 1)
        {
            var crc = Crc16Modbus(b.GetRange(0, length + 1).ToArray());
            if (b[length + 1] != (byte)(crc >> 8) || b[length + 2] != (byte)crc)
            {
                return 1;
            }
        }

        var reply = AnswerColorimeter(command);
        if (reply != null)
        {
            replies.Add(reply);
        }

        return length + 3 * wrapped;
    }

    private byte[]? AnswerColorimeter(byte[] command)
    {
        switch (command[0])
        {
            case 0xC0 when command[1] == 0x01:
                var info = new byte[40];
                info[0] = 0xC0;
                info[1] = 0x01;
                _colorSettings.CopyTo(info, 6);
                info[28] = _colorLanguage;
                info[29] = (byte)ColorimeterProductType();
                info[38] = 0xFF;
                return info;
            case 0xC0:
                Array.Copy(command, 6, _colorSettings, 0, _colorSettings.Length);
                _colorLanguage = command[28];
                return new byte[] { 0xC0, 0x00, 0x00, 0x00, 0x01, 0x00, 0xFF, 0x00 };
            case 0xC4:
                return ColorimeterMeasurement(command[1]);
            case 0xCA:
                return new byte[] { 0xCA, command[1], 0x00, 0x00, 0x01, 0x00, 0xFF, 0x00 };
            case 0xC6 when command[1] == 0x00:
                return ColorimeterFactoryParameters();
            default:
                return null;
        }
    }

    // 型号 → 产品类型（41 起依次为 BSL-10 … BSY-301），不认识的型号为 0
    private int ColorimeterProductType()
    {
        var index = Array.FindIndex(ColorimeterModels, m => m.Equals(_model, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? 0 : 41 + index;
    }

    // C4 回复 52 字节：[1] 标样/样品、[3] 光源<<3|观察者、[6..38) 8 个通道、[38..50) XYZ、[50] FF。
    // 8 个通道（415…680 nm）在 Z（445 nm）、Y（555 nm）、X（600 nm）之间线性插值。
    private byte[] ColorimeterMeasurement(byte sampleKind)
    {
        var x = _readings.GetValueOrDefault("X");
        var y = _readings.GetValueOrDefault("Y");
        var z = _readings.GetValueOrDefault("Z");
        var frame = new byte[52];
        frame[0] = 0xC4;
        frame[1] = sampleKind;
        frame[3] = (byte)((_colorSettings[1] << 3) | (_colorSettings[2] & 0x07));
        int[] bands = { 415, 445, 480, 515, 555, 590, 630, 680 };
        for (var i = 0; i < bands.Length; i++)
        {
            double nm = bands[i];
            // The bands are interpolated from the given X, Y and Z instead of being measured, as a
            // real colorimeter would measure them. With Z=20, Y=50 and X=80, the 480 nm band is
            // 20+30×35/110 ≈ 29.5, the 590 nm band is 50+30×35/45 ≈ 73.3, and the 630 and 680 nm
            // bands are 80.
            var value = nm <= 445 ? z : nm <= 555 ? z + (y - z) * (nm - 445) / 110 : nm <= 600 ? y + (x - y) * (nm - 555) / 45 : x;
            BinaryPrimitives.WriteSingleLittleEndian(frame.AsSpan(6 + i * 4), (float)value);
        }

        BinaryPrimitives.WriteSingleLittleEndian(frame.AsSpan(38), (float)x);
        BinaryPrimitives.WriteSingleLittleEndian(frame.AsSpan(42), (float)y);
        BinaryPrimitives.WriteSingleLittleEndian(frame.AsSpan(46), (float)z);
        frame[50] = 0xFF;
        return frame;
    }

    // C6 80 03 状态 1C + 28 字节参数（logo、关机分钟、类型、出厂日期 yyyyMMdd、序列号、型号）+ CRC（低字节在前）+ FF 00
    private byte[] ColorimeterFactoryParameters()
    {
        var frame = new byte[37];
        frame[0] = 0xC6;
        frame[1] = 0x80;
        frame[2] = 0x03;
        frame[4] = 28;
        frame[5] = 0x01;
        frame[6] = 10;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(7), (ushort)ColorimeterProductType());
        // The factory date is taken from today's clock on every request, so it changes from day to
        // day. A real unit reports the fixed date it was made.
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(9), uint.Parse(DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
        WriteAscii(frame, 13, 10, _serial);
        WriteAscii(frame, 25, 8, _model);
        var crc = Crc16Modbus(frame.AsSpan(0, 33));
        frame[33] = (byte)crc;
        frame[34] = (byte)(crc >> 8);
        frame[35] = 0xFF;
        return frame;
    }

    // ---- 透光率 TGL：55 func reg len payload crcHi crcLo（CRC-16/CCITT-FALSE），func 02 采样、04 读 ----

    private int TakeTgl(List<byte[]> replies)
    {
        var taken = TakeCcittFrame(function => function is 0x02 or 0x04, out var frame);
        if (frame != null)
        {
            var payload = frame.AsSpan(4, frame.Length - 6);
            replies.Add((frame[1], frame[2]) switch
            {
                (0x04, 0x02) => CcittFrame(0x04, 0x02, TglDeviceInfo()),
                (0x02, 0x0A) => CcittFrame(0x02, 0x0A, TglSample(payload)),
                _ => CcittFrame(frame[1], frame[2], new byte[] { 2 })   // Unsupported
            });
        }

        return taken;
    }

    // V2 设备信息 49 字节：版本、"TGL"、序列号、型号、固件、电量原始值与百分比、通道掩码（1 可见 2 红外 4 紫外）、协议版本
    private byte[] TglDeviceInfo()
    {
        var payload = new byte[49];
        payload[0] = 2;
        WriteAscii(payload, 1, 4, "TGL");
        WriteAscii(payload, 5, 16, _serial);
        WriteAscii(payload, 21, 16, _model);
        WriteAscii(payload, 37, 8, "1.0.0");
        payload[45] = (byte)(_batteryPercent * 2);
        payload[46] = (byte)_batteryPercent;
        for (var i = 0; i < TglChannels.Length; i++)
        {
            if (_readings.ContainsKey(TglChannels[i]))
            {
                payload[47] |= (byte)(1 << i);
            }
        }

        payload[48] = 1;
        return payload;
    }

    // 采样回复：状态、通道、原始透光率与透光率（float32 小端）；没有该通道时只回状态 4（ChannelUnsupported），缺通道字节回 1（LengthError）。每次采样耗电 1%。
    private byte[] TglSample(ReadOnlySpan<byte> request)
    {
        if (request.Length < 1)
        {
            return new byte[] { 1 };
        }

        var code = request[0];
        if (code >= TglChannels.Length || !_readings.TryGetValue(TglChannels[code], out var value))
        {
            return new byte[] { 4 };
        }

        _batteryPercent = Math.Max(0, _batteryPercent - 1);
        var payload = new byte[10];
        payload[1] = code;
        // The raw transmittance is fixed at 97.5% of the given reading, so visible=80 sends raw 78
        // and value 80. A real meter derives both from its measurement.
        BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(2), (float)(value * 0.975));
        BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(6), (float)value);
        return payload;
    }

    // ---- 公用 ----

    // 取一帧 55 cmd x len … crcHi crcLo（QT 与 TGL 同形，CRC-16/CCITT-FALSE）：返回消耗的字节数（0 为未收全），校验通过时给出整帧
    private int TakeCcittFrame(Func<byte, bool> isCommand, out byte[]? frame)
    {
        frame = null;
        var b = _buffer;
        if (b[0] != 0x55)
        {
            return 1;
        }

        if (b.Count < 4)
        {
            return 0;
        }

        if (!isCommand(b[1]) || b[3] < 6)
        {
            return 1;
        }

        var length = b[3];
        if (b.Count < length)
        {
            return 0;
        }

        var candidate = b.GetRange(0, length).ToArray();
        if (Crc16Ccitt(candidate.AsSpan(0, length - 2)) != BinaryPrimitives.ReadUInt16BigEndian(candidate.AsSpan(length - 2)))
        {
            return 1;
        }

        frame = candidate;
        return length;
    }

    // 组一帧 55 cmd x len … crcHi crcLo
    private static byte[] CcittFrame(byte command, byte subCommand, byte[] payload)
    {
        var frame = new byte[6 + payload.Length];
        frame[0] = 0x55;
        frame[1] = command;
        frame[2] = subCommand;
        frame[3] = (byte)frame.Length;
        payload.CopyTo(frame, 4);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(frame.Length - 2), Crc16Ccitt(frame.AsSpan(0, frame.Length - 2)));
        return frame;
    }

    private static void WriteAscii(byte[] target, int offset, int length, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        Array.Copy(bytes, 0, target, offset, Math.Min(length, bytes.Length));
    }

    private static ushort Crc16Ccitt(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= (ushort)(value << 8);
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
        }

        return crc;
    }

    private static ushort Crc16Modbus(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
        }

        return crc;
    }
}
