/*
 * Gives view-model code one object for device work by forwarding each call to a single
 * DeviceCommunicationService instance it owns, plus a static ProductDiscoveryService used for USB
 * probing. Port listing, device identification and Bluetooth listing are static and need no
 * connection. Connecting, command building, sending and the gloss standard reads and writes go
 * through the instance. The colorimeter builders fill in fixed request values, so callers need not
 * know the request fields. Events are forwarded rather than re-raised, so handlers attach directly
 * to the inner service.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Services;

namespace 光泽度Pro.ViewModel
{
    public sealed class DeviceConnectionCoordinator : IDisposable
    {
        /// <summary>
        /// Static, so one discovery service is shared by every coordinator and by the static probe
        /// methods; Dispose does not touch it.
        /// </summary>
        private static readonly ProductDiscoveryService ProductDiscovery = new();
        /// <summary>
        /// Created with the coordinator and owned by it: every instance member forwards here, and
        /// Dispose disposes it.
        /// </summary>
        private readonly DeviceCommunicationService _communicationService = new();

        /// <summary>
        /// These accessors store the handler on the inner service, so the coordinator itself never
        /// raises the event; add and remove both reach the same service list.
        /// </summary>
        public event Action<bool>? ConnectionStatusChanged
        {
            add => _communicationService.ConnectionStatusChanged += value;
            remove => _communicationService.ConnectionStatusChanged -= value;
        }

        public event Action<string>? ErrorOccurred
        {
            add => _communicationService.ErrorOccurred += value;
            remove => _communicationService.ErrorOccurred -= value;
        }

        public event Action<string>? ModelReceived
        {
            add => _communicationService.ModelReceived += value;
            remove => _communicationService.ModelReceived -= value;
        }

        public event Action<光泽度Pro.Core.Products.Colorimeter.ColorimeterParsedFrame>? ColorimeterFrameReceived
        {
            add => _communicationService.ColorimeterFrameReceived += value;
            remove => _communicationService.ColorimeterFrameReceived -= value;
        }

        public bool IsConnected => _communicationService.IsConnected;

        public DeviceTransportKind? TransportKind => _communicationService.TransportKind;

        public string? PortName => _communicationService.PortName;

        public static string[] GetAvailablePorts()
        {
            return DeviceCommunicationService.GetAvailablePorts();
        }

        public static Task<DeviceIdentifiedMessage?> TryIdentifyDeviceAsync(string portName, int baudRate, int timeoutMs)
        {
            return DeviceCommunicationService.TryIdentifyDeviceAsync(portName, baudRate, timeoutMs);
        }

        /// <summary>
        /// Probes with no preference by passing ProductKind.Unknown to the four-argument overload.
        /// </summary>
        public static async Task<ProductProbeResult?> TryIdentifyAnyUsbDeviceAsync(string portName, int baudRate, int timeoutMs)
        {
            return await TryIdentifyAnyUsbDeviceAsync(portName, baudRate, timeoutMs, ProductKind.Unknown);
        }

        public static async Task<ProductProbeResult?> TryIdentifyAnyUsbDeviceAsync(
            string portName,
            int baudRate,
            int timeoutMs,
            ProductKind preferredProductKind)
        {
            return await ProductDiscovery.TryProbeUsbDeviceAsync(portName, baudRate, timeoutMs, preferredProductKind);
        }

        public static Task<IReadOnlyList<DeviceTransportDescriptor>> GetAvailableBluetoothDevicesAsync()
        {
            return DeviceCommunicationService.GetAvailableBluetoothDevicesAsync();
        }

        /// <summary>
        /// Leaves the product kind to the service; the overload below passes one explicitly.
        /// </summary>
        public Task<bool> ConnectAsync(DeviceTransportDescriptor descriptor, int baudRate)
        {
            return _communicationService.ConnectAsync(descriptor, baudRate);
        }

        public Task<bool> ConnectAsync(DeviceTransportDescriptor descriptor, int baudRate, ProductKind productKind)
        {
            return _communicationService.ConnectAsync(descriptor, baudRate, productKind);
        }

        public void Disconnect()
        {
            _communicationService.Disconnect();
        }

        public byte[] BuildTriggerMeasurementCommand()
        {
            return _communicationService.BuildTriggerMeasurementCommand();
        }

        public byte[] BuildTriggerMeasurementCommand(MeasureRequest request)
        {
            return _communicationService.BuildTriggerMeasurementCommand(request);
        }

        /// <summary>
        /// Builds a colorimeter measure request whose target is "standard"; the sample variant
        /// differs only in that string. The bytes come back to the caller, who can pass them to
        /// SendRawDataAsync.
        /// </summary>
        public byte[] BuildColorimeterStandardMeasureCommand()
        {
            return _communicationService.BuildMeasureCommand(ProductKind.Colorimeter, new MeasureRequest
            {
                Target = "standard"
            });
        }

        public byte[] BuildColorimeterSampleMeasureCommand()
        {
            return _communicationService.BuildMeasureCommand(ProductKind.Colorimeter, new MeasureRequest
            {
                Target = "sample"
            });
        }

        /// <summary>
        /// White and black calibration share one builder and differ only in the request's Mode
        /// string.
        /// </summary>
        public byte[] BuildColorimeterWhiteCalibrationCommand()
        {
            return _communicationService.BuildCalibrationCommand(ProductKind.Colorimeter, new CalibrationRequest
            {
                Mode = "white"
            });
        }

        public byte[] BuildColorimeterBlackCalibrationCommand()
        {
            return _communicationService.BuildCalibrationCommand(ProductKind.Colorimeter, new CalibrationRequest
            {
                Mode = "black"
            });
        }

        /// <summary>
        /// Reading device info reuses the colorimeter handshake command rather than a separate
        /// request type.
        /// </summary>
        public byte[] BuildColorimeterReadDeviceInfoCommand()
        {
            return _communicationService.BuildHandshakeCommand(ProductKind.Colorimeter);
        }

        public byte[] BuildHandshakeCommand(ProductKind productKind)
        {
            return _communicationService.BuildHandshakeCommand(productKind);
        }

        /// <summary>
        /// Wraps the settings payload in a request with Mode "device"; this method passes the
        /// payload on unchanged.
        /// </summary>
        public byte[] BuildColorimeterWriteSettingsCommand(光泽度Pro.Core.Products.Colorimeter.ColorimeterSettingsPayload settings)
        {
            return _communicationService.BuildSettingsCommand(ProductKind.Colorimeter, new SettingsRequest
            {
                Mode = "device",
                Payload = settings
            });
        }

        public Task<bool> SendRawDataAsync(byte[] data)
        {
            return _communicationService.SendRawDataAsync(data);
        }

        /// <summary>
        /// Each gloss standard call passes a fixed argument, 1500 here and 12000 for calibration,
        /// so callers cannot choose it; changing it means editing these methods.
        /// </summary>
        public Task<double?> ReadGlossStandardValueAsync()
        {
            return _communicationService.ReadGlossStandardValueAsync(1500);
        }

        public Task<光泽度Pro.Core.Products.Gloss.GlossStandardValueInfo?> ReadGlossStandardValueInfoAsync()
        {
            return _communicationService.ReadGlossStandardValueInfoAsync(1500);
        }

        public Task<光泽度Pro.Core.Products.Gloss.GlossStandardValueWriteResult?> WriteGlossStandardValueAsync(double standardValue)
        {
            return _communicationService.WriteGlossStandardValueAsync(standardValue, 1500);
        }

        public Task<bool> TriggerGlossStandardCalibrationAsync()
        {
            return _communicationService.TriggerGlossStandardCalibrationAsync(12000);
        }

        public void Dispose()
        {
            _communicationService.Dispose();
        }
    }
}
