using 光泽度Pro.Core.Products;

namespace 光泽度Pro.Core.Services;

/// <summary>
/// 设备连接方式；名称作为数据写入请求与记录。
/// </summary>
public enum DeviceTransportKind
{
    UsbSerial,
    BluetoothLe,
    Wifi
}

/// <summary>
/// 设备传输通道（USB 串口、BLE、Wi-Fi）。
/// </summary>
public interface IDeviceTransport : IDisposable
{
    event Action<byte[]>? DataReceived;

    event Action<bool>? ConnectionStatusChanged;

    event Action<string>? ErrorOccurred;

    DeviceTransportKind Kind { get; }

    string Id { get; }

    string DisplayName { get; }

    bool IsConnected { get; }

    Task<bool> ConnectAsync();

    Task<bool> SendAsync(byte[] data);

    void Disconnect();
}

/// <summary>
/// 连接后按产品处理已解析的运行时帧。
/// </summary>
public interface IProductRuntimeFrameHandler
{
    ProductKind Kind { get; }

    void Handle(ProductParseResult parseResult, byte[] rawBuffer);

    void Reset();
}

/// <summary>
/// USB 端口上的产品识别探测。
/// </summary>
public interface IProductUsbDiscoveryProbe
{
    ProductKind Kind { get; }

    Task<ProductProbeResult?> TryProbeAsync(string portName, int baudRate, int timeoutMs);
}

/// <summary>
/// 旧版串口设备服务。
/// </summary>
public interface ISerialDeviceService : IDisposable
{
    event EventHandler<光泽度Pro.Core.Protocols.ProtocolFrame>? FrameReceived;

    Task<bool> OpenAsync(string portName, int baudRate = 9600);

    void Close();

    Task SendCommandAsync(byte cmd, byte[]? data = null);

    Task TriggerMeasurementAsync();
}
