/*
 * Wraps a System.IO.Ports serial port as a device transport. ConnectAsync opens a fresh 8N1 port
 * with one-second timeouts, SendAsync writes whole buffers, and received bytes are copied out of
 * the port and raised through DataReceived. One lock object guards the port reference and the
 * disconnecting flag, and every open, write, read and close runs under it, so a read cannot
 * overlap a close. The flag is set at the start of every teardown and cleared only by
 * ConnectAsync, which lets the receive and error handlers drop late callbacks from a port that is
 * closing or closed.
 */
using System.IO.Ports;

namespace 光泽度Pro.Core.Services;

public sealed class SerialDeviceTransport : IDeviceTransport
{
    private const int DefaultBaudRate = 115200;
    private readonly string _portName;
    private readonly int _baudRate;
    private SerialPort? _serialPort;
    /// <summary>
    /// DisconnectCore sets this and it stays true until the next ConnectAsync, so after a
    /// disconnect IsConnected reports false and incoming callbacks are ignored.
    /// </summary>
    private bool _isDisconnecting;
    private readonly object _lockObject = new();

    public SerialDeviceTransport(string portName, int baudRate = DefaultBaudRate)
    {
        _portName = portName;
        _baudRate = baudRate;
    }

    public event Action<byte[]>? DataReceived;
    public event Action<bool>? ConnectionStatusChanged;
    public event Action<string>? ErrorOccurred;

    public DeviceTransportKind Kind => DeviceTransportKind.UsbSerial;
    public string Id => _portName;
    public string DisplayName => _portName;
    public bool IsConnected => !_isDisconnecting && (_serialPort?.IsOpen ?? false);

    public async Task<bool> ConnectAsync()
    {
        return await Task.Run(() =>
        {
            lock (_lockObject)
            {
                try
                {
                    // Any previous port is torn down silently first, so a reconnect never leaves
                    // two ports subscribed and never raises a disconnected event in between.
                    DisconnectCore(raiseEvent: false);
                    _isDisconnecting = false;
                    _serialPort = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = 1000,
                        WriteTimeout = 1000,
                        Handshake = Handshake.None
                    };
                    _serialPort.DataReceived += SerialPort_DataReceived;
                    _serialPort.ErrorReceived += SerialPort_ErrorReceived;
                    _serialPort.Open();
                    ConnectionStatusChanged?.Invoke(true);
                    return true;
                }
                catch (Exception ex)
                {
                    // Clearing the flag here lets the handlers run again on a later attempt.
                    // _serialPort may still reference the port that failed to open, and
                    // IsConnected treats it as disconnected because it is not open.
                    _isDisconnecting = false;
                    ErrorOccurred?.Invoke("连接失败: " + ex.Message);
                    ConnectionStatusChanged?.Invoke(false);
                    return false;
                }
            }
        });
    }

    public async Task<bool> SendAsync(byte[] data)
    {
        return await Task.Run(() =>
        {
            lock (_lockObject)
            {
                try
                {
                    // A missing or closed port, or an empty buffer, returns false without raising
                    // an error.
                    if (_serialPort?.IsOpen == true && data.Length > 0)
                    {
                        _serialPort.Write(data, 0, data.Length);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke("发送数据失败: " + ex.Message);
                }
                return false;
            }
        });
    }

    public void Disconnect()
    {
        lock (_lockObject)
        {
            DisconnectCore(raiseEvent: true);
        }
    }

    private void DisconnectCore(bool raiseEvent)
    {
        _isDisconnecting = true;
        try
        {
            if (_serialPort != null)
            {
                // Handlers are detached before Close, so no callback from the port being disposed
                // reaches this instance.
                _serialPort.DataReceived -= SerialPort_DataReceived;
                _serialPort.ErrorReceived -= SerialPort_ErrorReceived;
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                _serialPort.Dispose();
                _serialPort = null;
            }

            if (raiseEvent)
            {
                ConnectionStatusChanged?.Invoke(false);
            }
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke("断开连接失败: " + ex.Message);
        }
    }

    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        byte[]? receivedData = null;
        try
        {
            lock (_lockObject)
            {
                if (_isDisconnecting)
                {
                    return;
                }

                // The whole available count is read under the lock, then copied to an array sized
                // to the bytes actually read: for example, 12 bytes available but 8 returned gives
                // an 8-byte payload.
                var port = _serialPort;
                if (port?.IsOpen == true && port.BytesToRead > 0)
                {
                    int length = port.BytesToRead;
                    byte[] data = new byte[length];
                    int read = port.Read(data, 0, length);
                    if (read > 0)
                    {
                        receivedData = new byte[read];
                        Array.Copy(data, receivedData, read);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (IsDisconnectingSnapshot())
            {
                DeviceCommunicationService.LogSerialDebug($"RX ignored while disconnecting port={_portName} type={ex.GetType().Name}: {ex.Message}");
                return;
            }

            ErrorOccurred?.Invoke("接收数据错误: " + ex.Message);
            return;
        }

        // Subscribers run outside the lock, so a handler that sends or disconnects does not block
        // on this read. The flag is checked again because a disconnect may have started after the
        // lock was released.
        if (receivedData == null || IsDisconnectingSnapshot())
        {
            return;
        }

        try
        {
            DataReceived?.Invoke(receivedData);
        }
        catch (Exception ex)
        {
            DeviceCommunicationService.LogSerialDebug($"RX subscriber failed port={_portName} type={ex.GetType().Name}: {ex}");
            if (!IsDisconnectingSnapshot())
            {
                ErrorOccurred?.Invoke("处理接收数据失败: " + ex.Message);
            }
        }
    }

    private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        if (IsDisconnectingSnapshot())
        {
            DeviceCommunicationService.LogSerialDebug($"Serial error ignored while disconnecting port={_portName}: {e.EventType}");
            return;
        }

        ErrorOccurred?.Invoke($"串口错误: {e.EventType}");
        // Only framing errors and receive-buffer overruns are also reported as a loss of
        // connection; other error types are raised as errors alone.
        if (e.EventType == SerialError.Frame || e.EventType == SerialError.RXOver)
        {
            ConnectionStatusChanged?.Invoke(false);
        }
    }

    private bool IsDisconnectingSnapshot()
    {
        lock (_lockObject)
        {
            return _isDisconnecting;
        }
    }

    public void Dispose()
    {
        Disconnect();
    }
}
