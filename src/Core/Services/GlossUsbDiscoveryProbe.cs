/*
 * Checks whether a gloss instrument answers on a serial port. It opens the port, sends the gloss
 * protocol's handshake command, and polls for a reply until timeoutMs has elapsed. The work runs
 * on a thread-pool thread because SerialPort calls block. Each chunk of bytes read is parsed by a
 * fresh GlossProductAdapter. The first parse that yields a device identity is returned with
 * USB-serial transport and the port name. A timeout or any exception gives null.
 */
using System.Diagnostics;
using System.IO.Ports;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Gloss;

namespace 光泽度Pro.Core.Services;

public sealed class GlossUsbDiscoveryProbe : IProductUsbDiscoveryProbe
{
    public ProductKind Kind => ProductKind.Gloss;

    public async Task<ProductProbeResult?> TryProbeAsync(string portName, int baudRate, int timeoutMs)
    {
        return await Task.Run<ProductProbeResult?>(() =>
        {
            var adapter = new GlossProductAdapter();
            try
            {
                // Settings are 8 data bits, no parity and one stop bit. The using declaration
                // closes the port on every exit path.
                using var port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 120,
                    WriteTimeout = 300,
                    Handshake = Handshake.None
                };

                port.Open();
                var command = adapter.Protocol.BuildHandshakeCommand();
                port.Write(command, 0, command.Length);

                var timer = Stopwatch.StartNew();
                while (timer.ElapsedMilliseconds < timeoutMs)
                {
                    if (port.BytesToRead <= 0)
                    {
                        // With nothing buffered, the loop waits 30 ms before polling again instead
                        // of spinning.
                        Thread.Sleep(30);
                        continue;
                    }

                    var buffer = new byte[port.BytesToRead];
                    var bytesRead = port.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                    {
                        continue;
                    }

                    var raw = new byte[bytesRead];
                    Array.Copy(buffer, raw, bytesRead);
                    var parsed = adapter.Protocol.Parse(raw);
                    if (parsed.DeviceIdentity != null)
                    {
                        // The with expression copies the identity and replaces only the transport
                        // fields.
                        return parsed.DeviceIdentity with
                        {
                            TransportKind = DeviceTransportKind.UsbSerial,
                            TransportId = portName
                        };
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        });
    }
}
