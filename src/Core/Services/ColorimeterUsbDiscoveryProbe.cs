/*
 * Checks whether a serial port has a colorimeter attached and returns its identity or null. The
 * port is opened at 8N1, and a USB-wrapped handshake is sent, then resent once unwrapped. Incoming
 * bytes are polled and parsed until a device identity appears or the timeout ends. On a match, a
 * factory-parameters read runs on the same open port to improve the model and serial. Its result
 * is used if it succeeds and the base identity if not. Blocking serial calls run on a thread-pool
 * task.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;

namespace 光泽度Pro.Core.Services;

public sealed class ColorimeterUsbDiscoveryProbe : IProductUsbDiscoveryProbe
{
    public ProductKind Kind => ProductKind.Colorimeter;

    public async Task<ProductProbeResult?> TryProbeAsync(string portName, int baudRate, int timeoutMs)
    {
        return await Task.Run(() =>
        {
            // A new adapter is made for each probe, and every received chunk goes to this same
            // instance.
            IProductAdapter adapter = new ColorimeterProductAdapter();
            try
            {
                DeviceCommunicationService.LogSerialDebug($"PROBE C0 start port={portName} baud={baudRate} timeoutMs={timeoutMs}");
                using var serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 120,
                    WriteTimeout = 300,
                    Handshake = Handshake.None
                };

                serialPort.Open();
                DeviceCommunicationService.LogSerialDebug($"PROBE C0 opened port={portName}");
                byte[] handshake = adapter.Protocol.BuildHandshakeCommand();
                byte[] wrapped = ColorimeterProtocol.WrapUsbCommand(handshake);
                DeviceCommunicationService.LogSerialDebug($"PROBE C0 TX usb port={portName} data={BitConverter.ToString(wrapped)}");
                serialPort.Write(wrapped, 0, wrapped.Length);

                bool sentRetry = false;
                // This sets when the unwrapped handshake is resent. A timeoutMs of 600 gives 200,
                // 300 gives 100 clamped up to 120, and 1200 gives 400 clamped down to 300.
                int retryDelayMs = Math.Clamp(timeoutMs / 3, 120, 300);
                var stopwatch = Stopwatch.StartNew();
                while (stopwatch.ElapsedMilliseconds < timeoutMs)
                {
                    // The handshake is resent only once. The resend has no USB wrapping, so it
                    // covers a device that ignores the wrapped form.
                    if (!sentRetry && stopwatch.ElapsedMilliseconds >= retryDelayMs)
                    {
                        DeviceCommunicationService.LogSerialDebug($"PROBE C0 TX raw port={portName} elapsedMs={stopwatch.ElapsedMilliseconds} data={BitConverter.ToString(handshake)}");
                        serialPort.Write(handshake, 0, handshake.Length);
                        sentRetry = true;
                    }

                    // When nothing is waiting, the loop sleeps 30 ms so it polls instead of
                    // spinning. Read is only called once bytes are present.
                    if (serialPort.BytesToRead <= 0)
                    {
                        Thread.Sleep(30);
                        continue;
                    }

                    byte[] buffer = new byte[serialPort.BytesToRead];
                    int read = serialPort.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        continue;
                    }

                    // Read may return fewer bytes than BytesToRead reported, so only the bytes
                    // actually read are logged and parsed.
                    byte[] raw = new byte[read];
                    Array.Copy(buffer, raw, read);
                    DeviceCommunicationService.LogSerialDebug($"PROBE C0 RX port={portName} elapsedMs={stopwatch.ElapsedMilliseconds} data={BitConverter.ToString(raw)}");

                    ProductParseResult parseResult = adapter.Protocol.Parse(raw);
                    DeviceCommunicationService.LogSerialDebug($"PROBE C0 parse port={portName} frames={parseResult.Frames.Count} identity={parseResult.DeviceIdentity?.ModelName ?? "<none>"}");
                    // The first chunk whose parse yields an identity ends the probe. Chunks that
                    // only produce frames are ignored.
                    if (parseResult.DeviceIdentity is not null)
                    {
                        // The record copy stamps the USB-serial transport and port name onto the
                        // identity returned by the parser.
                        ProductProbeResult identity = parseResult.DeviceIdentity with
                        {
                            TransportKind = DeviceTransportKind.UsbSerial,
                            TransportId = portName
                        };
                        // This runs inside the using scope, so the port is still open for the
                        // factory query and is disposed only after it returns.
                        return TryReadFactoryIdentity(serialPort, adapter, identity, timeoutMs) ?? identity;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as the port being busy or failing to open, makes the probe
                // report no device instead of throwing.
                DeviceCommunicationService.LogSerialDebug($"PROBE C0 failed port={portName} error={ex.GetType().Name}: {ex.Message}");
                return null;
            }

            DeviceCommunicationService.LogSerialDebug($"PROBE C0 no identity port={portName}");
            return null;
        });
    }

    /// <summary>
    /// Sends a factory-parameters read and listens for a reply. Up to two resends go out, and the
    /// first frame that parses as factory parameters gives the enriched identity. Returns null on
    /// timeout, on an exception, or when no frame qualifies. The caller then keeps the base
    /// identity.
    /// </summary>
    private static ProductProbeResult? TryReadFactoryIdentity(SerialPort serialPort, IProductAdapter adapter, ProductProbeResult baseIdentity, int timeoutMs)
    {
        try
        {
            DeviceCommunicationService.LogSerialDebug($"PROBE C6 start port={serialPort.PortName} baseModel={baseIdentity.ModelName} baseSerial={baseIdentity.SerialNumber} timeoutMs={timeoutMs}");
            byte[] rawCommand = ColorimeterFactoryProtocol.BuildReadFactoryParametersCommand();
            byte[] wrapped = ColorimeterProtocol.WrapUsbCommand(rawCommand);
            DeviceCommunicationService.LogSerialDebug($"PROBE C6 TX usb port={serialPort.PortName} data={BitConverter.ToString(wrapped)}");
            serialPort.Write(wrapped, 0, wrapped.Length);

            bool sentUsbRetry = false;
            bool sentRawFallback = false;
            // These timings follow timeoutMs. At 600, the wrapped retry goes at 300 ms, the raw
            // fallback at 400 clamped up to 500 ms, and listening lasts max(1300, 1500) = 1500 ms.
            // At 1200 they become 600, 800 and 1900 ms.
            int usbRetryDelayMs = Math.Clamp(timeoutMs / 2, 300, 600);
            int rawFallbackDelayMs = Math.Clamp(timeoutMs * 2 / 3, 500, 900);
            int listenWindowMs = Math.Max(timeoutMs + 700, 1500);
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < listenWindowMs)
            {
                if (!sentUsbRetry && stopwatch.ElapsedMilliseconds >= usbRetryDelayMs)
                {
                    DeviceCommunicationService.LogSerialDebug($"PROBE C6 TX usb-retry port={serialPort.PortName} elapsedMs={stopwatch.ElapsedMilliseconds} data={BitConverter.ToString(wrapped)}");
                    serialPort.Write(wrapped, 0, wrapped.Length);
                    sentUsbRetry = true;
                }

                // The raw fallback repeats the command without USB wrapping. It is independent of
                // the wrapped retry and is sent at most once.
                if (!sentRawFallback && stopwatch.ElapsedMilliseconds >= rawFallbackDelayMs)
                {
                    DeviceCommunicationService.LogSerialDebug($"PROBE C6 TX raw-fallback port={serialPort.PortName} elapsedMs={stopwatch.ElapsedMilliseconds} data={BitConverter.ToString(rawCommand)}");
                    serialPort.Write(rawCommand, 0, rawCommand.Length);
                    sentRawFallback = true;
                }

                if (serialPort.BytesToRead <= 0)
                {
                    Thread.Sleep(30);
                    continue;
                }

                byte[] buffer = new byte[serialPort.BytesToRead];
                int read = serialPort.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    continue;
                }

                byte[] raw = new byte[read];
                Array.Copy(buffer, raw, read);
                DeviceCommunicationService.LogSerialDebug($"PROBE C6 RX port={serialPort.PortName} elapsedMs={stopwatch.ElapsedMilliseconds} data={BitConverter.ToString(raw)}");
                ProductParseResult parseResult = adapter.Protocol.Parse(raw);
                DeviceCommunicationService.LogSerialDebug($"PROBE C6 parse port={serialPort.PortName} frames={parseResult.Frames.Count} identity={parseResult.DeviceIdentity?.ModelName ?? "<none>"}");
                foreach (ProductFrameData frame in parseResult.Frames)
                {
                    DeviceCommunicationService.LogSerialDebug($"PROBE C6 frame port={serialPort.PortName} kind={frame.FrameKind} cmd=0x{frame.Command:X2} native={frame.NativeFrame?.GetType().Name ?? "<none>"}");
                    // A frame counts only if it is a factory response that parses with a non-null
                    // snapshot. The status code is only logged and not checked.
                    if (frame.NativeFrame is not ColorimeterFactoryResponseFrame factoryResponse ||
                        !ColorimeterFactoryProtocol.TryParseFactoryParameters(factoryResponse, out ColorimeterFactoryParametersSnapshot? snapshot, out int status) ||
                        snapshot is null)
                    {
                        DeviceCommunicationService.LogSerialDebug($"PROBE C6 frame skipped port={serialPort.PortName} native={frame.NativeFrame?.GetType().Name ?? "<none>"}");
                        continue;
                    }

                    string productName = snapshot.ProductName.Trim();
                    string serialNumber = snapshot.SerialNumber.Trim();
                    DeviceCommunicationService.LogSerialDebug($"PROBE C6 factory parsed port={serialPort.PortName} status={status} productType={snapshot.ProductType} productName='{productName}' serial='{serialNumber}'");

                    // Blank factory fields fall back to the base identity. A blank product name
                    // with serial "A1" gives "BaseModel-A1", and a blank final serial leaves just
                    // the model name.
                    string modelName = string.IsNullOrWhiteSpace(productName) ? baseIdentity.ModelName : productName;
                    string finalSerial = string.IsNullOrWhiteSpace(serialNumber) ? baseIdentity.SerialNumber : serialNumber;
                    string displayName = string.IsNullOrWhiteSpace(finalSerial) ? modelName : $"{modelName}-{finalSerial}";

                    // RawProperties is a new dictionary built from the base entries, so the base
                    // identity's map is not changed. The factory keys overwrite any base entries
                    // with the same names.
                    return baseIdentity with
                    {
                        ModelName = modelName,
                        SerialNumber = finalSerial,
                        DisplayName = displayName,
                        MatchedRule = "C0 device info + C6 factory parameters",
                        RawProperties = new Dictionary<string, string>(baseIdentity.RawProperties)
                        {
                            ["factoryProductName"] = productName,
                            ["factorySerialNumber"] = serialNumber,
                            ["factoryProductType"] = snapshot.ProductType.ToString(CultureInfo.InvariantCulture),
                            ["manufactureDate"] = snapshot.ManufactureDate.ToString(CultureInfo.InvariantCulture)
                        }
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so the probe can still return the handshake
            // identity.
            DeviceCommunicationService.LogSerialDebug($"PROBE C6 failed port={serialPort.PortName} error={ex.GetType().Name}: {ex.Message}");
        }

        DeviceCommunicationService.LogSerialDebug($"PROBE C6 no factory identity port={serialPort.PortName}");
        return null;
    }
}
