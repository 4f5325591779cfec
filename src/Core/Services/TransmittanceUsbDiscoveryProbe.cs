/*
 * Checks whether a serial port has a transmittance device by opening it, sending the adapter's
 * handshake command and parsing replies until one yields a device identity. Baud rates are tried
 * in turn, the requested one first, each with its own port, adapter and full timeoutMs window, so
 * a miss can take up to three windows. The first identity found is returned with the port name,
 * the USB serial transport kind and the working baud rate added. Any open or I/O exception moves
 * on to the next rate, and null means no rate answered.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Transmittance;

namespace 光泽度Pro.Core.Services;

public sealed class TransmittanceUsbDiscoveryProbe : IProductUsbDiscoveryProbe
{
    public ProductKind Kind => ProductKind.Transmittance;

    public async Task<ProductProbeResult?> TryProbeAsync(string portName, int baudRate, int timeoutMs)
    {
        return await Task.Run(() =>
        {
            foreach (var candidateBaudRate in GetCandidateBaudRates(baudRate))
            {
                var result = TryProbeAtBaudRate(portName, candidateBaudRate, timeoutMs);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        });
    }

    private static ProductProbeResult? TryProbeAtBaudRate(string portName, int baudRate, int timeoutMs)
    {
        IProductAdapter adapter = new TransmittanceProductAdapter();
        try
        {
            DeviceCommunicationService.LogSerialDebug($"PROBE TGL start port={portName} baud={baudRate} timeoutMs={timeoutMs}");
            // The using declaration closes and disposes the port when the method returns,
            // including the early return with an identity.
            using var port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 120,
                WriteTimeout = 300,
                Handshake = Handshake.None
            };

            port.Open();
            var handshake = adapter.Protocol.BuildHandshakeCommand();
            DeviceCommunicationService.LogSerialDebug($"PROBE TGL TX port={portName} baud={baudRate} data={BitConverter.ToString(handshake)}");
            port.Write(handshake, 0, handshake.Length);

            // While no bytes are waiting, the loop sleeps 30 ms between polls. Each chunk is
            // parsed on its own as soon as it arrives, and the loop runs until an identity appears
            // or the window ends.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (port.BytesToRead <= 0)
                {
                    Thread.Sleep(30);
                    continue;
                }

                var buffer = new byte[port.BytesToRead];
                var read = port.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    continue;
                }

                var data = new byte[read];
                Array.Copy(buffer, data, read);
                DeviceCommunicationService.LogSerialDebug($"PROBE TGL RX port={portName} baud={baudRate} elapsedMs={sw.ElapsedMilliseconds} data={BitConverter.ToString(data)}");
                var parsed = adapter.Protocol.Parse(data);
                if (parsed.DeviceIdentity != null)
                {
                    DeviceCommunicationService.LogSerialDebug($"PROBE TGL identity port={portName} baud={baudRate} model={parsed.DeviceIdentity.ModelName} sn={parsed.DeviceIdentity.SerialNumber}");
                    return parsed.DeviceIdentity with
                    {
                        TransportKind = DeviceTransportKind.UsbSerial,
                        TransportId = portName,
                        RawProperties = AddBaudRate(parsed.DeviceIdentity.RawProperties, baudRate)
                    };
                }
            }
        }
        catch (Exception ex)
        {
            DeviceCommunicationService.LogSerialDebug($"PROBE TGL failed port={portName} baud={baudRate} error={ex.GetType().Name}: {ex.Message}");
            return null;
        }

        DeviceCommunicationService.LogSerialDebug($"PROBE TGL no identity port={portName} baud={baudRate}");
        return null;
    }

    private static IEnumerable<int> GetCandidateBaudRates(int preferredBaudRate)
    {
        // Yields the preferred rate, then the two fixed fallbacks, without repeats: 19200 gives
        // 19200, 9600, 115200, while 9600 gives 9600, 115200.
        yield return preferredBaudRate;
        if (preferredBaudRate != 9600)
        {
            yield return 9600;
        }
        if (preferredBaudRate != 115200)
        {
            yield return 115200;
        }
    }

    private static IReadOnlyDictionary<string, string> AddBaudRate(IReadOnlyDictionary<string, string> properties, int baudRate)
    {
        // Copies the properties and sets baudRate, overwriting any value the device reported under
        // that key.
        return new Dictionary<string, string>(properties)
        {
            ["baudRate"] = baudRate.ToString(CultureInfo.InvariantCulture)
        };
    }
}
