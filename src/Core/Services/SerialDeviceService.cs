/*
 * Serial-port device link built on DeviceProtocolBase. It opens a port at 8-N-1 with no handshake,
 * turns incoming bytes into protocol frames through ReceiveData, and sends commands framed by
 * PackFrame. Received frames are raised through FrameReceived on the WPF application dispatcher,
 * with one queued BeginInvoke per frame in arrival order. OpenAsync reports failure by returning
 * false and Close ignores errors, while SendCommandAsync throws when the port is not open.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Threading;
using 光泽度Pro.Core.Protocols;

namespace 光泽度Pro.Core.Services;

public class SerialDeviceService : DeviceProtocolBase, ISerialDeviceService
{
    private readonly SerialPort _serialPort;
    private bool _disposed;

    public event EventHandler<ProtocolFrame>? FrameReceived;

    public SerialDeviceService()
    {
        _serialPort = new SerialPort();
        _serialPort.DataReceived += OnDataReceived;
    }

    public async Task<bool> OpenAsync(string portName, int baudRate = 9600)
    {
        try
        {
            // An open port is closed first, because PortName cannot be set while the port is open.
            if (_serialPort.IsOpen)
                _serialPort.Close();

            _serialPort.PortName = portName;
            _serialPort.BaudRate = baudRate;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Handshake = Handshake.None;

            await Task.Run(() => _serialPort.Open());
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Close()
    {
        try
        {
            if (_serialPort.IsOpen)
                _serialPort.Close();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs on a SerialPort worker thread. It reads everything currently buffered and hands it to
    /// ReceiveData, which returns the frames it could complete.
    /// </summary>
    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            var bytesToRead = _serialPort.BytesToRead;
            var buffer = new byte[bytesToRead];
            _serialPort.Read(buffer, 0, bytesToRead);

            var frames = ReceiveData(buffer);
            foreach (var frame in frames)
            {
                // This needs a running WPF Application, and each frame is queued to its dispatcher
                // without waiting.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    FrameReceived?.Invoke(this, frame);
                });
            }
        }
        catch (Exception)
        {
        }
    }

    public async Task SendCommandAsync(byte cmd, byte[]? data = null)
    {
        try
        {
            if (!_serialPort.IsOpen)
                throw new InvalidOperationException("串口未打开");

            var command = PackFrame(cmd, data);
            await Task.Run(() => _serialPort.Write(command, 0, command.Length));
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task TriggerMeasurementAsync()
    {
        await SendCommandAsync(0xD3);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The event is unhooked before the port is disposed so no data callbacks reach this object
    /// afterwards. The _disposed flag limits this work to the first call, but the base Dispose runs
    /// on every call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _serialPort.DataReceived -= OnDataReceived;
                _serialPort.Dispose();
            }
            _disposed = true;
        }

        base.Dispose(disposing);
    }
}
