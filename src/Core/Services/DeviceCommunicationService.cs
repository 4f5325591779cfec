/*
 * Manages one device link at a time (USB serial, Bluetooth LE or Wi-Fi TCP) and routes bytes
 * between it and per-product protocol adapters and frame handlers. Connecting builds a transport
 * from a descriptor, swaps it in under a lock, resets all protocol and handler state, and then
 * sends the active product's handshake. Incoming bytes first go to any waiting request/response
 * exchange for the gloss standard-value commands. Bytes that no such frame answers go through the
 * active adapter's parser to that product's frame handler, which publishes results as messages or
 * events. Only one exchange runs at a time; it is matched by command byte and bounded by a
 * timeout, and detaching the transport fails any exchange still waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Products.Gloss;
using 光泽度Pro.Core.Protocols;
using CommunityToolkit.Mvvm.Messaging;

namespace 光泽度Pro.Core.Services
{
    /// <summary>
    /// 设备通信服务 - 处理与光泽度仪/色差仪的串口通信
    /// </summary>
    public class DeviceCommunicationService : DeviceProtocolBase
    {
        /// <summary>
        /// Used by every connect and probe overload unless the caller passes another baud rate;
        /// transports other than USB serial ignore it.
        /// </summary>
        private const int DefaultBaudRate = 115200;

        /// <summary>
        /// Guards _transport and _isReceivingEnabled. It is held only while swapping, detaching or
        /// snapshotting the transport and never across an await; DetachTransport takes
        /// _glossQtRequestLock inside it, so the locks nest in that order.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Guards the pending exchange slot and the frame parser, which both the awaiting sender
        /// and the receive callback touch.
        /// </summary>
        private readonly object _glossQtRequestLock = new object();
        /// <summary>
        /// Lets only one request/response exchange be in flight, which is why a single pending slot
        /// is enough; it is awaited asynchronously, so waiting callers do not block a thread.
        /// </summary>
        private readonly SemaphoreSlim _glossQtRequestSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// ResetProtocolState resets the protocol of every adapter in this list, not only the
        /// active one.
        /// </summary>
        private readonly IReadOnlyList<IProductAdapter> _productAdapters = ProductAdapterRegistry.All;
        private readonly GlossQtFrameStreamParser _glossQtFrameParser = new GlossQtFrameStreamParser();
        /// <summary>
        /// Filled once in the constructor and never changed; a product kind without an entry only
        /// gets a debug log line in OnDataReceived.
        /// </summary>
        private readonly Dictionary<ProductKind, IProductRuntimeFrameHandler> _productFrameHandlers;
        private IDeviceTransport _transport;
        private bool _isReceivingEnabled;
        /// <summary>
        /// Null when no exchange is waiting. A matching frame, the sender's finally block, or a
        /// transport detach clears it.
        /// </summary>
        private PendingGlossQtRequest _pendingGlossQtRequest;
        /// <summary>
        /// Only ConnectAsync changes this; it maps Unknown to Gloss.
        /// </summary>
        private ProductKind _activeProductKind = ProductKind.Gloss;

        public event Action<bool> ConnectionStatusChanged;
        public event Action<string> ErrorOccurred;
        public event Action<string> ModelReceived;
        public event Action<ColorimeterParsedFrame> ColorimeterFrameReceived;

        /// <summary>
        /// False when no transport is attached.
        /// </summary>
        public bool IsConnected => _transport?.IsConnected ?? false;
        public string PortName => _transport?.DisplayName;
        public DeviceTransportKind? TransportKind => _transport?.Kind;
        public ProductKind ActiveProductKind => _activeProductKind;
        /// <summary>
        /// Looked up on each access, so it follows _activeProductKind after a reconnect.
        /// </summary>
        private IProductAdapter ActiveProductAdapter => GetProductAdapter(_activeProductKind);

        /// <summary>
        /// 构造函数
        /// </summary>
        public DeviceCommunicationService()
        {
            // Gloss and Reflectance share one handler type and differ only in the kind passed in.
            // Colorimeter frames are raised through ColorimeterFrameReceived instead of the
            // messenger, and Transmittance gets two messenger callbacks. Every handler reports
            // identified models through PublishModel.
            _productFrameHandlers = new Dictionary<ProductKind, IProductRuntimeFrameHandler>
            {
                [ProductKind.Gloss] = new GlossRuntimeFrameHandler(
                    message => WeakReferenceMessenger.Default.Send(message),
                    PublishModel,
                    LogSerialDebug,
                    ProductKind.Gloss),
                [ProductKind.Reflectance] = new GlossRuntimeFrameHandler(
                    message => WeakReferenceMessenger.Default.Send(message),
                    PublishModel,
                    LogSerialDebug,
                    ProductKind.Reflectance),
                [ProductKind.Colorimeter] = new ColorimeterRuntimeFrameHandler(
                    frame => ColorimeterFrameReceived?.Invoke(frame),
                    PublishModel,
                    LogSerialDebug),
                [ProductKind.Transmittance] = new TransmittanceRuntimeFrameHandler(
                    message => WeakReferenceMessenger.Default.Send(message),
                    message => WeakReferenceMessenger.Default.Send(message),
                    PublishModel,
                    LogSerialDebug)
            };
        }

        /// <summary>
        /// Yields null when the probe finds nothing or when no Gloss probe is registered.
        /// </summary>
        public static async Task<DeviceIdentifiedMessage> TryIdentifyDeviceAsync(string portName, int baudRate = DefaultBaudRate, int timeoutMs = 800)
        {
            return (await TryProbeDeviceAsync(portName, baudRate, timeoutMs))?.ToDeviceIdentifiedMessage();
        }

        /// <summary>
        /// Static and independent of any connected instance; it uses the registered Gloss discovery
        /// probe on the given port.
        /// </summary>
        public static async Task<ProductProbeResult> TryProbeDeviceAsync(string portName, int baudRate = DefaultBaudRate, int timeoutMs = 800)
        {
            var probe = ProductUsbDiscoveryProbeRegistry.Get(ProductKind.Gloss);
            return probe == null
                ? null
                : await probe.TryProbeAsync(portName, baudRate, timeoutMs);
        }

        public static async Task<DeviceIdentifiedMessage> TryIdentifyColorimeterDeviceAsync(
            string portName,
            int baudRate = DefaultBaudRate,
            int timeoutMs = 800)
        {
            return (await TryProbeColorimeterDeviceAsync(portName, baudRate, timeoutMs))
                ?.ToDeviceIdentifiedMessage();
        }

        /// <summary>
        /// Same as the Gloss probe but uses the Colorimeter discovery probe.
        /// </summary>
        public static async Task<ProductProbeResult> TryProbeColorimeterDeviceAsync(
            string portName,
            int baudRate = DefaultBaudRate,
            int timeoutMs = 800)
        {
            var probe = ProductUsbDiscoveryProbeRegistry.Get(ProductKind.Colorimeter);
            return probe == null
                ? null
                : await probe.TryProbeAsync(portName, baudRate, timeoutMs);
        }

        /// <summary>
        /// 处理接收到的数据
        /// </summary>
        public void OnDataReceived(byte[] buffer)
        {
            // Null or empty chunks never reach the parser.
            if (buffer == null || buffer.Length == 0) return;

            var parseResult = ActiveProductAdapter.Protocol.Parse(buffer);
            // A parse error is reported, but the result still goes on to the frame handler below.
            if (!string.IsNullOrWhiteSpace(parseResult.ErrorMessage))
            {
                ErrorOccurred?.Invoke(parseResult.ErrorMessage);
            }

            if (_productFrameHandlers.TryGetValue(_activeProductKind, out var frameHandler))
            {
                // The handler gets both the parsed result and the raw bytes.
                frameHandler.Handle(parseResult, buffer);
                return;
            }

            LogSerialDebug($"RX product frame handler missing product={_activeProductKind} data={BitConverter.ToString(buffer)}");
        }

        /// <summary>
        /// 发布型号识别消息 - 统一的型号通知
        /// </summary>
        private void PublishModel(string model, string serialNumber = "")
        {
            // The plain event is raised synchronously before the messenger broadcast. The serial
            // number defaults to an empty string.
            ModelReceived?.Invoke(model);
            WeakReferenceMessenger.Default.Send(new DeviceIdentifiedMessage(model, serialNumber));
        }
        public bool Connect(string portName, int baudRate = DefaultBaudRate)
        {
            // Blocks the calling thread until the connect and the handshake send finish.
            return ConnectAsync(portName, baudRate).GetAwaiter().GetResult();
        }

        public async Task<bool> ConnectAsync(string portName, int baudRate = DefaultBaudRate)
        {
            // A bare port name becomes a USB serial descriptor, with the name used as both its id
            // and its display name.
            var descriptor = new DeviceTransportDescriptor(
                DeviceTransportKind.UsbSerial,
                portName,
                portName,
                "USB 串口设备");

            return await ConnectAsync(descriptor, baudRate);
        }

        public async Task<bool> ConnectAsync(DeviceTransportDescriptor descriptor, int baudRate = DefaultBaudRate)
        {
            // The product kind defaults to Gloss.
            return await ConnectAsync(descriptor, baudRate, ProductKind.Gloss);
        }

        public async Task<bool> ConnectAsync(DeviceTransportDescriptor descriptor, int baudRate, ProductKind productKind)
        {
            // The transport is built before any state changes, so an unsupported kind throws
            // NotSupportedException and leaves the current connection untouched. For BLE, the flag
            // is true only for Transmittance.
            IDeviceTransport transport = descriptor.Kind switch
            {
                DeviceTransportKind.BluetoothLe => new BleGattDeviceTransport(
                    descriptor.Id,
                    descriptor.DisplayName,
                    productKind == ProductKind.Transmittance),
                DeviceTransportKind.UsbSerial => new SerialDeviceTransport(descriptor.Id, baudRate),
                DeviceTransportKind.Wifi => new WifiTcpDeviceTransport(descriptor.Id, descriptor.DisplayName),
                _ => throw new NotSupportedException($"Unsupported transport: {descriptor.Kind}")
            };

            // The old transport is detached first. This fails its pending exchange, unsubscribes
            // it and disposes it without an explicit Disconnect. The new transport's events are
            // hooked before its ConnectAsync, so early data is not missed. All protocol state is
            // reset so that partial frames from the previous link are dropped.
            lock (_lockObject)
            {
                DetachTransport();

                _transport = transport;
                _transport.DataReceived += Transport_DataReceived;
                _transport.ConnectionStatusChanged += Transport_ConnectionStatusChanged;
                _transport.ErrorOccurred += Transport_ErrorOccurred;
                // Maps Unknown to Gloss, so the active adapter lookup never uses Unknown.
                _activeProductKind = productKind == ProductKind.Unknown ? ProductKind.Gloss : productKind;
                _isReceivingEnabled = true;
                ResetProtocolState();
            }

            // Awaited outside the lock. If it fails, whatever transport is current is detached and
            // false is returned.
            var connected = await transport.ConnectAsync();
            if (!connected)
            {
                lock (_lockObject)
                {
                    DetachTransport();
                }
                return false;
            }

            // Only logs; the handshake below is the same call for every transport.
            if (descriptor.Kind == DeviceTransportKind.BluetoothLe && _activeProductKind == ProductKind.Transmittance)
            {
                LogSerialDebug("TGL BLE handshake enabled: device-info and TglBinaryV1 measure use normal write; legacy D391 keeps 00-prefix fallback when explicitly requested");
            }

            // Returns true once the link is up, whatever the handshake send returned.
            await SendHandshakeAsync();
            return true;
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
            lock (_lockObject)
            {
                try
                {
                    // Passes disconnect: true, so the transport's Disconnect runs before Dispose.
                    // Failures are raised through ErrorOccurred instead of being thrown.
                    DetachTransport(disconnect: true);
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke($"断开连接失败: {ex.Message}");
                }
            }
        }

        private async Task SendHandshakeAsync()
        {
            // Sends the handshake of the product chosen at connect time.
            await SendRawDataAsync(ActiveProductAdapter.Protocol.BuildHandshakeCommand());
        }


        /// <summary>
        /// 发送原始数据
        /// </summary>
        public bool SendRawData(byte[] data)
        {
            return SendRawDataAsync(data).GetAwaiter().GetResult();
        }

        public async Task<bool> SendRawDataAsync(byte[] data)
        {
            IDeviceTransport transport;
            lock (_lockObject)
            {
                // Returns false when no transport is attached or the data is empty. The snapshot
                // lets the send run outside the lock, and any exception from the send is reported
                // and turned into false.
                if (_transport == null || data.Length == 0) return false;
                transport = _transport;
            }

            try
            {
                var sent = await transport.SendAsync(data);
                if (sent)
                {
                    // Only successful sends are logged.
                    LogSerialDebug($"TX {PortName}: {BitConverter.ToString(data)}");
                }
                return sent;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke($"发送数据失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads the standard-board calibration value from the device.
        /// This uses the 光泽度Pro firmware command 0xD1; it must not use ESP32 maintenance 0xA1.
        /// </summary>
        public async Task<double?> ReadGlossStandardValueAsync(int timeoutMs = 1500)
        {
            var info = await ReadGlossStandardValueInfoAsync(timeoutMs);
            // Null when the read timed out, failed to send, or could not be parsed.
            return info?.StandardValue;
        }

        public async Task<GlossStandardValueInfo> ReadGlossStandardValueInfoAsync(int timeoutMs = 1500)
        {
            // SendGlossQtCommandAsync returns null on send failure, timeout or exception, so all
            // three look alike here.
            var response = await SendGlossQtCommandAsync(
                GlossQtStandardValueProtocol.BuildReadParamsCommand(),
                expectedCommand: GlossQtStandardValueProtocol.CmdReadParams,
                timeoutMs: timeoutMs);

            if (response == null)
            {
                return null;
            }

            try
            {
                // A malformed frame is logged and raised through ErrorOccurred, and the method
                // returns null instead of throwing.
                return GlossQtDeviceParameters.FromReadParamsFrame(response).ToInfo();
            }
            catch (Exception ex)
            {
                LogSerialDebug($"QT standard-value read parse failed: {ex.Message}");
                ErrorOccurred?.Invoke($"解析标准板定标值失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Writes the standard-board calibration value using a full 光泽度Pro parameter candidate:
        /// CMD=0xCF followed by the 25-byte parameter block and WORD+WORD CRC.
        /// </summary>
        public async Task<GlossStandardValueWriteResult> WriteGlossStandardValueAsync(double standardValue, int timeoutMs = 1500)
        {
            // Reads first so that the write command is built from the device's current parameter
            // set, not from defaults.
            var readResponse = await SendGlossQtCommandAsync(
                GlossQtStandardValueProtocol.BuildReadParamsCommand(),
                expectedCommand: GlossQtStandardValueProtocol.CmdReadParams,
                timeoutMs: timeoutMs);

            if (readResponse == null)
            {
                return new GlossStandardValueWriteResult(false, null, "读取设备参数超时");
            }

            GlossQtDeviceParameters baseParams;
            try
            {
                baseParams = GlossQtDeviceParameters.FromReadParamsFrame(readResponse);
            }
            catch (Exception ex)
            {
                LogSerialDebug($"QT standard-value base params parse failed: {ex.Message}");
                return new GlossStandardValueWriteResult(false, null, $"解析设备参数失败: {ex.Message}");
            }

            // The write frame is built from the parameters just read, with only the standard value
            // replaced.
            var command = baseParams.BuildWriteStandardValueCommand(standardValue);
            var ack = await SendGlossQtCommandAsync(
                command,
                expectedCommand: GlossQtStandardValueProtocol.CmdWriteParams,
                timeoutMs: timeoutMs);

            if (ack == null)
            {
                return new GlossStandardValueWriteResult(false, null, "写入设备参数超时");
            }

            // A frame with the expected command byte can still be a refusal, so the ack content is
            // checked too.
            if (!GlossQtStandardValueProtocol.IsSuccessAck(ack, 0xD0))
            {
                return new GlossStandardValueWriteResult(false, null, "设备拒绝写入标准板定标值");
            }

            // Reads the value back after writing. It compares encoded codes rather than doubles,
            // so values that encode to the same code count as a match.
            var info = await ReadGlossStandardValueInfoAsync(timeoutMs);
            if (info == null)
            {
                return new GlossStandardValueWriteResult(false, null, "写入后回读标准板定标值失败");
            }

            var writtenCode = GlossQtStandardValueProtocol.EncodeStandardValue(standardValue);
            var readbackCode = GlossQtStandardValueProtocol.EncodeStandardValue(info.StandardValue);
            if (writtenCode != readbackCode)
            {
                // On a mismatch the result still carries the value read back, so callers can show
                // what the device actually holds.
                return new GlossStandardValueWriteResult(
                    false,
                    info.StandardValue,
                    "写入后回读值与目标值不一致");
            }

            return new GlossStandardValueWriteResult(true, info.StandardValue);
        }

        /// <summary>
        /// Triggers the 光泽度Pro firmware standard-board calibration command: CMD=0xC2.
        /// </summary>
        public async Task<bool> TriggerGlossStandardCalibrationAsync(int timeoutMs = 12000)
        {
            // The default timeout is far longer than the 1500 ms used for parameter reads and
            // writes, so calibration is given more time to finish.
            var response = await SendGlossQtCommandAsync(
                GlossQtStandardValueProtocol.BuildStandardCalibrationCommand(),
                expectedCommand: GlossQtStandardValueProtocol.CmdStandardCalibration,
                timeoutMs: timeoutMs);

            if (response == null)
            {
                return false;
            }

            return GlossQtStandardValueProtocol.IsStandardCalibrationSuccess(response);
        }

        /// <summary>
        /// Registers the pending request before sending, so a response that arrives right after the
        /// send is not missed. It then races the response against a timeout, and always frees the
        /// slot and the semaphore on the way out.
        /// </summary>
        private async Task<GlossQtFrame> SendGlossQtCommandAsync(byte[] command, byte expectedCommand, int timeoutMs)
        {
            // Taken before the try, so the finally block releases it exactly once per acquisition.
            await _glossQtRequestSemaphore.WaitAsync();
            var request = new PendingGlossQtRequest(expectedCommand);
            try
            {
                lock (_glossQtRequestLock)
                {
                    // Drops leftover bytes from earlier traffic, so they cannot combine into a
                    // stale matching frame.
                    _glossQtFrameParser.Clear();
                    _pendingGlossQtRequest = request;
                }

                if (!await SendRawDataAsync(command))
                {
                    return null;
                }

                // Enforces a 250 ms minimum: a timeoutMs of 100 waits 250 ms, while 1500 waits
                // 1500 ms.
                var timeoutTask = Task.Delay(Math.Max(250, timeoutMs));
                var completed = await Task.WhenAny(request.Completion.Task, timeoutTask);
                if (completed != request.Completion.Task)
                {
                    LogSerialDebug($"QT command timeout cmd=0x{expectedCommand:X2}");
                    return null;
                }

                // If a detach failed the request, awaiting the task rethrows the exception; the
                // catch below turns it into null.
                return await request.Completion.Task;
            }
            catch (Exception ex)
            {
                LogSerialDebug($"QT command failed cmd=0x{expectedCommand:X2} type={ex.GetType().Name}: {ex.Message}");
                ErrorOccurred?.Invoke($"标准板定标通信失败: {ex.Message}");
                return null;
            }
            finally
            {
                lock (_glossQtRequestLock)
                {
                    // Clears the slot only if it still holds this request, so it never wipes a
                    // different request's slot.
                    if (ReferenceEquals(_pendingGlossQtRequest, request))
                    {
                        _pendingGlossQtRequest = null;
                    }

                    _glossQtFrameParser.Clear();
                }

                _glossQtRequestSemaphore.Release();
            }
        }

        /// <summary>
        /// Pairs the command byte expected in the response with the task the sender awaits.
        /// </summary>
        private sealed class PendingGlossQtRequest
        {
            public PendingGlossQtRequest(byte expectedCommand)
            {
                ExpectedCommand = expectedCommand;
            }

            public byte ExpectedCommand { get; }

            /// <summary>
            /// Continuations run asynchronously, so the awaiting sender does not resume inline on
            /// the receive callback's thread.
            /// </summary>
            public TaskCompletionSource<GlossQtFrame> Completion { get; } =
                new TaskCompletionSource<GlossQtFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// 数据接收事件处理
        /// </summary>
        private void Transport_DataReceived(byte[] actualData)
        {
            string portNameSnapshot;
            lock (_lockObject)
            {
                // Late callbacks from a transport that was detached or is being replaced are
                // dropped here.
                if (!_isReceivingEnabled || _transport == null)
                {
                    LogSerialDebug($"RX ignored after transport detached: {BitConverter.ToString(actualData)}");
                    return;
                }

                portNameSnapshot = _transport.DisplayName;
            }

            try
            {
                LogSerialDebug($"RX raw {portNameSnapshot}: {BitConverter.ToString(actualData)}");
                // A pending exchange consumes the chunk only when the chunk yields a frame with
                // the expected command. Otherwise the same bytes also go through the product
                // parser.
                if (TryCompletePendingGlossQtRequest(actualData))
                {
                    return;
                }

                // Parse received bytes through the active product adapter.
                OnDataReceived(actualData);
            }
            catch (Exception ex)
            {
                LogSerialDebug($"RX handler failed port={portNameSnapshot} type={ex.GetType().Name}: {ex}");
                ErrorOccurred?.Invoke($"处理接收数据失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false at once when no exchange is waiting, so ordinary traffic skips the frame
        /// parser. Frames with other command bytes are logged and skipped, and the first match
        /// wins. Any later frames in the same chunk are discarded because the parser is cleared.
        /// </summary>
        private bool TryCompletePendingGlossQtRequest(byte[] actualData)
        {
            PendingGlossQtRequest pending = null;
            GlossQtFrame frame = null;
            bool matchedResponse;

            lock (_glossQtRequestLock)
            {
                var request = _pendingGlossQtRequest;
                if (request == null)
                {
                    return false;
                }

                matchedResponse = false;
                // One chunk may yield zero, one or several frames.
                foreach (var parsedFrame in _glossQtFrameParser.Feed(actualData))
                {
                    LogSerialDebug($"QT RX cmd=0x{parsedFrame.Command:X2} sub=0x{parsedFrame.SubCommand:X2} len={parsedFrame.Body.Length} crc={parsedFrame.CrcValid?.ToString() ?? "n/a"}");
                    if (parsedFrame.Command != request.ExpectedCommand)
                    {
                        continue;
                    }

                    matchedResponse = true;
                    pending = request;
                    frame = parsedFrame;
                    _pendingGlossQtRequest = null;
                    _glossQtFrameParser.Clear();
                    break;
                }
            }

            // The task is completed outside the lock. TrySetResult does not throw if a detach
            // already failed the request.
            if (pending != null && frame != null)
            {
                pending.Completion.TrySetResult(frame);
            }

            return matchedResponse;
        }

        /// <summary>
        /// 连接状态改变事件
        /// </summary>
        private void Transport_ConnectionStatusChanged(bool isConnected)
        {
            ConnectionStatusChanged?.Invoke(isConnected);
        }

        /// <summary>
        /// 错误事件处理
        /// </summary>
        private void Transport_ErrorOccurred(string error)
        {
            ErrorOccurred?.Invoke(error);
        }

        /// <summary>
        /// Detaches active transport callbacks. When <paramref name="disconnect"/> is true, this closes
        /// the transport too.
        /// </summary>
        private void DetachTransport(bool disconnect = false)
        {
            // Runs even when no transport is attached, so a waiting caller fails now instead of
            // waiting for its timeout.
            FailPendingGlossQtRequest("设备连接已断开");

            if (_transport == null)
            {
                _isReceivingEnabled = false;
                return;
            }

            _isReceivingEnabled = false;

            _transport.DataReceived -= Transport_DataReceived;
            _transport.ConnectionStatusChanged -= Transport_ConnectionStatusChanged;
            _transport.ErrorOccurred -= Transport_ErrorOccurred;

            if (disconnect)
            {
                _transport.Disconnect();
            }

            // The transport is disposed whether or not Disconnect was called. Protocol state is
            // reset afterwards so the next link starts clean.
            _transport.Dispose();
            _transport = null;
            ResetProtocolState();
        }

        private void FailPendingGlossQtRequest(string reason)
        {
            PendingGlossQtRequest pending;
            lock (_glossQtRequestLock)
            {
                pending = _pendingGlossQtRequest;
                _pendingGlossQtRequest = null;
                _glossQtFrameParser.Clear();
            }

            // Faults the awaiting task; SendGlossQtCommandAsync catches this, raises ErrorOccurred
            // and returns null.
            pending?.Completion.TrySetException(new InvalidOperationException(reason));
        }

        /// <summary>
        /// 获取所有可用的串口列表
        /// </summary>
        public static string[] GetAvailablePorts()
        {
            // Lists port names only; it does not check that a device answers on them.
            return SerialPort.GetPortNames();
        }

        public static async Task<IReadOnlyList<DeviceTransportDescriptor>> GetAvailableBluetoothDevicesAsync()
        {
            return await BleGattDeviceTransport.FindDevicesAsync();
        }

        public byte[] BuildSetShutdownTimeCommand(ushort minutes)
        {
            throw new NotSupportedException("ESP32 firmware uses V3 0x30 for system parameter writes; shutdown-time write is not wired yet.");
        }

        /// <summary>
        /// Always returns the Gloss handshake, whatever product is active;
        /// BuildReadParametersCommand does the same.
        /// </summary>
        public byte[] BuildReadModelCommand()
        {
            return BuildHandshakeCommand(ProductKind.Gloss);
        }

        public byte[] BuildTriggerMeasurementCommand()
        {
            // Uses a default MeasureRequest with the active product's protocol.
            return ActiveProductAdapter.Protocol.BuildMeasureCommand(new MeasureRequest());
        }

        public byte[] BuildTriggerMeasurementCommand(MeasureRequest request)
        {
            return ActiveProductAdapter.Protocol.BuildMeasureCommand(request);
        }

        public byte[] BuildReadParametersCommand()
        {
            return BuildHandshakeCommand(ProductKind.Gloss);
        }

        public byte[] BuildHandshakeCommand(ProductKind productKind)
        {
            // Uses the protocol for the given kind, not the active one, so commands can be built
            // before connecting.
            return GetProductAdapter(productKind).Protocol.BuildHandshakeCommand();
        }

        public byte[] BuildMeasureCommand(ProductKind productKind, MeasureRequest request)
        {
            return GetProductAdapter(productKind).Protocol.BuildMeasureCommand(request);
        }

        public byte[] BuildCalibrationCommand(ProductKind productKind, CalibrationRequest request)
        {
            return GetProductAdapter(productKind).Protocol.BuildCalibrationCommand(request);
        }

        public byte[] BuildSettingsCommand(ProductKind productKind, SettingsRequest request)
        {
            return GetProductAdapter(productKind).Protocol.BuildSettingsCommand(request);
        }

        public byte[] BuildLegacyTriggerMeasurementCommand()
        {
            return PackEsp32LegacyCommand(0xA1);
        }

        private IProductAdapter GetProductAdapter(ProductKind kind)
        {
            return ProductAdapterRegistry.Get(kind);
        }

        private void ResetProtocolState()
        {
            // Resets every registered adapter and every frame handler, so switching products
            // cannot carry over buffered partial frames.
            foreach (var adapter in _productAdapters)
            {
                adapter.Protocol.Reset();
            }

            foreach (var handler in _productFrameHandlers.Values)
            {
                handler.Reset();
            }
        }

        /// <summary>
        /// Stamps each line with local time to the millisecond and appends it to the log file.
        /// Every failure, including path or I/O errors, is swallowed, so logging never throws into
        /// callers.
        /// </summary>
        internal static void LogSerialDebug(string message)
        {
            try
            {
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
                File.AppendAllText(DeviceLogPaths.GetLogFilePath("serial_debug.log"), line + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // When disposing, Disconnect detaches and closes the transport and fails any pending
            // exchange before the base dispose runs.
            if (disposing)
            {
                Disconnect();
            }

            base.Dispose(disposing);
        }
    }
}
