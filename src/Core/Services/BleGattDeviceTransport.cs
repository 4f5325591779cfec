/*
 * Connects to a Bluetooth LE instrument over a serial-style GATT service (FFE0, with FFE1 for
 * writes and FFE2 for notifications), finds candidate devices, and moves raw byte frames in both
 * directions. Discovery runs an active advertisement scan and a query for system-known devices
 * with FFE0 at the same time. It merges the results by id and reads product kind and type from
 * advertisement data or from the device name. ConnectAsync acquires the device, session, service,
 * characteristics and notification subscription in that order, each stage under a timeout.
 * SendAsync then writes frames through a single-entry gate, and notifications are raised as
 * DataReceived. DisconnectCore releases all of this state and also runs at the start of every
 * connect.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;
using 光泽度Pro.Core.Products;

namespace 光泽度Pro.Core.Services;

/// <summary>
/// Bluetooth LE transport using the standard serial-over-BLE FFE0/FFE1/FFE2 profile.
/// </summary>
public sealed class BleGattDeviceTransport : IDeviceTransport, IDisposable
{
    /// <summary>
    /// Full 128-bit forms of the 16-bit UUIDs FFE0/FFE1/FFE2 on the Bluetooth base UUID.
    /// ServiceUuid both filters GATT discovery and is matched against advertised service UUID
    /// lists.
    /// </summary>
    public static readonly Guid ServiceUuid = Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb");
    public static readonly Guid WriteCharacteristicUuid = Guid.Parse("0000ffe1-0000-1000-8000-00805f9b34fb");
    public static readonly Guid NotifyCharacteristicUuid = Guid.Parse("0000ffe2-0000-1000-8000-00805f9b34fb");

    /// <summary>
    /// The 16-bit service UUID as it appears little-endian at the start of a service-data section.
    /// 0x16 and 0xFF are the AD types for 16-bit service data and manufacturer-specific data, the
    /// only section types ReadProductIdentity parses.
    /// </summary>
    private const ushort ShortServiceUuid = 0xFFE0;
    private const byte ServiceData16BitAdType = 0x16;
    private const byte ManufacturerSpecificAdType = 0xFF;
    /// <summary>
    /// Marker pair expected at offsets 2 and 3 of a service-data or manufacturer payload before
    /// offsets 5 and 6 are read as product kind and product type.
    /// </summary>
    private const byte ProductIdentityMagic1 = (byte)'Q';
    private const byte ProductIdentityMagic2 = (byte)'L';

    private readonly string _deviceId;
    private readonly string _displayName;
    /// <summary>
    /// Besides choosing the first write mode, this flag switches frames starting D3 91 to the
    /// prefixed, with-response-only path in SendAsync.
    /// </summary>
    private readonly bool _preferWriteWithoutResponse;
    /// <summary>
    /// When set, ConnectAsync reports success without attaching a ValueChanged handler or writing
    /// the CCCD, so DataReceived never fires.
    /// </summary>
    private readonly bool _skipNotifySubscription;
    /// <summary>
    /// Lets one GATT write run at a time; WriteValueWithTimeoutAsync holds it until the write
    /// completes or its timeout fires.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Set only for ids in the bleaddr: form produced by the advertisement scan; ConnectAsync then
    /// opens the device by raw address instead of by device id.
    /// </summary>
    private readonly ulong? _bluetoothAddress;
    private BluetoothLEDevice? _device;
    private GattSession? _session;
    private GattDeviceService? _service;
    private GattCharacteristic? _writeCharacteristic;
    private GattCharacteristic? _notifyCharacteristic;
    private bool _isConnected;
    /// <summary>
    /// Set after a write timed out with an unknown outcome; further ordinary writes are refused
    /// until DisconnectCore clears it. A D391 send clears it on its own.
    /// </summary>
    private bool _writeChannelStuck;
    /// <summary>
    /// Incremented once per SendAsync call to tag its log lines; Interlocked keeps the numbers
    /// distinct across overlapping sends.
    /// </summary>
    private int _writeSequence;
    /// <summary>
    /// Default limit per RunConnectStageAsync stage. Service, characteristic and subscription
    /// stages pass the shorter GATT limit, and each single write gets GattWriteTimeout.
    /// </summary>
    private static readonly TimeSpan ConnectStageTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan GattStageTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan GattWriteTimeout = TimeSpan.FromSeconds(3);

    public BleGattDeviceTransport(
        string deviceId,
        string displayName,
        bool preferWriteWithoutResponse = false,
        bool skipNotifySubscription = false)
    {
        _deviceId = deviceId;
        // A blank or null display name falls back to a generic label, so DisplayName is never
        // blank.
        _displayName = string.IsNullOrWhiteSpace(displayName) ? "BLE FFE0 device" : displayName;
        _preferWriteWithoutResponse = preferWriteWithoutResponse;
        _skipNotifySubscription = skipNotifySubscription;
        // Parsed once here; an id without the bleaddr: prefix or with a bad hex part leaves this
        // null.
        _bluetoothAddress = TryParseBluetoothAddress(deviceId);
    }

    public event Action<byte[]>? DataReceived;
    public event Action<bool>? ConnectionStatusChanged;
    public event Action<string>? ErrorOccurred;

    public DeviceTransportKind Kind => DeviceTransportKind.BluetoothLe;
    public string Id => _deviceId;
    public string DisplayName => _displayName;
    /// <summary>
    /// Requires the flag and both characteristics; DisconnectCore clears all three, and the
    /// skip-subscription mode also counts as connected.
    /// </summary>
    public bool IsConnected => _isConnected && _writeCharacteristic != null && _notifyCharacteristic != null;

    /// <summary>
    /// Each source is wrapped so that a failure becomes an empty list instead of failing the whole
    /// search. Results are merged case-insensitively by id, and because the cached list is merged
    /// second, its entry replaces an advertisement entry with the same id.
    /// </summary>
    public static async Task<IReadOnlyList<DeviceTransportDescriptor>> FindDevicesAsync()
    {
        var devices = new Dictionary<string, DeviceTransportDescriptor>(StringComparer.OrdinalIgnoreCase);
        var advertisementTask = SafeBleSearchAsync("advertisement", () => ScanAdvertisementsAsync());
        var cachedTask = SafeBleSearchAsync("cached-gatt", FindCachedGattDevicesAsync);
        var searches = await Task.WhenAll(advertisementTask, cachedTask);

        foreach (var search in searches)
        {
            foreach (var device in search)
            {
                devices[device.Id] = device;
            }
        }

        LogBleDebug($"search result count={devices.Count}");
        // Every descriptor from both sources has Kind BluetoothLe, so the first sort key ties for
        // all entries and the order comes from display name.
        return devices.Values
            .OrderByDescending(IsPreferredInstrument)
            .ThenBy(static device => device.DisplayName)
            .ToArray();
    }

    /// <summary>
    /// Logs any exception from one search and returns an empty array, so Task.WhenAll in
    /// FindDevicesAsync still receives both results.
    /// </summary>
    private static async Task<IReadOnlyList<DeviceTransportDescriptor>> SafeBleSearchAsync(
        string name,
        Func<Task<IReadOnlyList<DeviceTransportDescriptor>>> search)
    {
        try
        {
            return await search();
        }
        catch (Exception ex)
        {
            LogBleDebug($"{name} search failed: {ex.Message}");
            return Array.Empty<DeviceTransportDescriptor>();
        }
    }

    /// <summary>
    /// Lists devices the system already knows that expose FFE0, marking each as paired or cached in
    /// the description. The empty catch keeps whatever was collected before a failure, which may be
    /// nothing.
    /// </summary>
    private static async Task<IReadOnlyList<DeviceTransportDescriptor>> FindCachedGattDevicesAsync()
    {
        var devices = new Dictionary<string, DeviceTransportDescriptor>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var selector = GattDeviceService.GetDeviceSelectorFromUuid(ServiceUuid);
            var deviceInfos = await DeviceInformation.FindAllAsync(selector);
            foreach (var info in deviceInfos)
            {
                // Names are trimmed before matching; a blank name gets the same generic label the
                // constructor uses.
                var name = string.IsNullOrWhiteSpace(info.Name) ? "BLE FFE0 device" : info.Name.Trim();
                var description = info.Pairing?.IsPaired == true ? "已配对蓝牙设备" : "已缓存蓝牙设备";
                // These entries carry no advertisement data, so the name alone decides the
                // product. For example, "TGL-x" gives Transmittance, type 1 and model "TGL", while
                // any other name gives Unknown and an empty model.
                var identity = TryParseNameFallbackProductIdentity(name);
                var model = ResolveBleProductModelName(identity.ProductKind, identity.ProductType);
                var descriptor = new DeviceTransportDescriptor(DeviceTransportKind.BluetoothLe, info.Id, name, description, model, "", identity.ProductKind);
                devices[descriptor.Id] = descriptor;
            }
        }
        catch
        {
        }

        return devices.Values.ToArray();
    }

    private static async Task<IReadOnlyList<DeviceTransportDescriptor>> WithTimeoutAsync(
        Task<IReadOnlyList<DeviceTransportDescriptor>> task,
        TimeSpan timeout)
    {
        var completed = await Task.WhenAny(task, Task.Delay(timeout));
        return completed == task ? await task : Array.Empty<DeviceTransportDescriptor>();
    }

    private static async Task<IReadOnlyList<DeviceTransportDescriptor>> FindDevicesWithGattAsync()
    {
        var devices = new Dictionary<string, DeviceTransportDescriptor>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var selector = GattDeviceService.GetDeviceSelectorFromUuid(ServiceUuid);
            var deviceInfos = await DeviceInformation.FindAllAsync(selector);
            foreach (var info in deviceInfos)
            {
                var name = string.IsNullOrWhiteSpace(info.Name) ? "BLE FFE0 device" : info.Name;
                var description = info.Pairing?.IsPaired == true ? "已配对蓝牙设备" : "发现蓝牙设备";
                var identity = TryParseNameFallbackProductIdentity(name);
                var model = ResolveBleProductModelName(identity.ProductKind, identity.ProductType);
                var descriptor = new DeviceTransportDescriptor(DeviceTransportKind.BluetoothLe, info.Id, name, description, model, "", identity.ProductKind);
                devices[descriptor.Id] = descriptor;
            }
        }
        catch
        {
        }

        var advertised = await ScanAdvertisementsAsync();
        foreach (var device in advertised)
        {
            devices[device.Id] = device;
        }

        return devices.Values.OrderBy(static device => device.DisplayName).ToArray();
    }

    /// <summary>
    /// Starts from a clean state by releasing any earlier connection without raising an event. A
    /// stage timeout throws, and the final catch turns it, like any other exception, into a
    /// teardown, an ErrorOccurred message, ConnectionStatusChanged(false) and a false result.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        try
        {
            DisconnectCore(false);
            LogBleDebug($"connect start id={_deviceId} name={_displayName}");

            _device = await RunConnectStageAsync(
                "open device",
                async () =>
                {
                    // Ids from the advertisement scan carry a raw address and are opened by
                    // address; ids from the cached GATT query are device ids.
                    if (_bluetoothAddress.HasValue)
                    {
                        return await BluetoothLEDevice.FromBluetoothAddressAsync(_bluetoothAddress.Value);
                    }

                    return await BluetoothLEDevice.FromIdAsync(_deviceId);
                });
            // Neither lookup returned a device; nothing has been acquired yet, so this path skips
            // DisconnectCore.
            if (_device == null)
            {
                LogBleDebug($"connect failed: device unavailable id={_deviceId}");
                ErrorOccurred?.Invoke("蓝牙设备不可用，请确认设备已开启蓝牙并处于附近");
                ConnectionStatusChanged?.Invoke(false);
                return false;
            }

            LogBleDebug($"device opened name={_device.Name} status={_device.ConnectionStatus} deviceId={_device.BluetoothDeviceId.Id}");
            // From here on, every failure path calls DisconnectCore, which removes this handler
            // and disposes the device.
            _device.ConnectionStatusChanged += Device_ConnectionStatusChanged;
            // The session is optional: a null result is only logged, but a timeout here still
            // throws and fails the connect. MaintainConnection asks the stack to keep the link
            // open between operations.
            _session = await RunConnectStageAsync(
                "create gatt session",
                async () => await GattSession.FromDeviceIdAsync(_device.BluetoothDeviceId));
            if (_session != null)
            {
                _session.MaintainConnection = true;
                LogBleDebug($"gatt session ready mtu={TryGetMtuText(_session)}");
            }
            else
            {
                LogBleDebug("gatt session unavailable, continue with service discovery");
            }

            // FindServiceAsync waits 300, 550, 800, 1050 and 1300 ms after failed attempts, 4 s in
            // total, so under the 5 s stage limit the later attempts can be cut off by the
            // timeout.
            _service = await RunConnectStageAsync(
                "discover service FFE0",
                async () => await FindServiceAsync(_device, ServiceUuid),
                GattStageTimeout);
            if (_service == null)
            {
                LogBleDebug("connect failed: service FFE0 not found");
                DisconnectCore(false);
                ErrorOccurred?.Invoke("蓝牙服务发现失败: 未找到 FFE0 服务，请确认设备蓝牙已开启并保持在附近");
                ConnectionStatusChanged?.Invoke(false);
                return false;
            }

            _writeCharacteristic = await RunConnectStageAsync(
                "discover write FFE1",
                async () => await GetCharacteristicAsync(_service, WriteCharacteristicUuid),
                GattStageTimeout);
            // FFE2 is looked up on its own. If it is missing, the fallback uses the write
            // characteristic when it can notify or indicate, and otherwise the first
            // characteristic in the service that can.
            _notifyCharacteristic = await RunConnectStageAsync(
                "discover notify FFE2",
                async () => await GetCharacteristicAsync(_service, NotifyCharacteristicUuid),
                GattStageTimeout);
            if (_notifyCharacteristic == null)
            {
                _notifyCharacteristic = await RunConnectStageAsync(
                    "resolve notify fallback",
                    async () => await ResolveNotifyCharacteristicAsync(_service, _writeCharacteristic),
                    GattStageTimeout);
            }

            // Both characteristics are required; if only one was found, all handles are released
            // and the connect fails.
            if (_writeCharacteristic == null || _notifyCharacteristic == null)
            {
                LogBleDebug(
                    $"connect failed: characteristic missing write={_writeCharacteristic != null} notify={_notifyCharacteristic != null}");
                DisconnectCore(false);
                ErrorOccurred?.Invoke("蓝牙特征不完整，未找到 FFE1 写入或 FFE2 通知特征");
                ConnectionStatusChanged?.Invoke(false);
                return false;
            }

            LogBleDebug(
                $"characteristics ready service={_service.Uuid} write={_writeCharacteristic.CharacteristicProperties} notify={_notifyCharacteristic.CharacteristicProperties} mtu={TryGetMtuText(_session)}");

            // Diagnostic mode: reports connected with no notification handler or CCCD write, so
            // only writes work.
            if (_skipNotifySubscription)
            {
                _isConnected = true;
                LogBleDebug($"notify subscription skipped id={_deviceId} name={_displayName}; write-only diagnostic mode");
                LogBleDebug($"connect success id={_deviceId} name={_displayName}");
                ConnectionStatusChanged?.Invoke(true);
                return true;
            }

            // The handler is attached before the descriptor write, so a notification sent right
            // after subscribing has a receiver. If the write fails, DisconnectCore detaches the
            // handler again.
            _notifyCharacteristic.ValueChanged += NotifyCharacteristic_ValueChanged;
            // Notify when the characteristic advertises it, otherwise Indicate.
            var notifyMode = GetNotifyConfigurationValue(_notifyCharacteristic);
            var status = await RunConnectStageAsync(
                $"subscribe {notifyMode} {_notifyCharacteristic.Uuid}",
                async () => await _notifyCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(notifyMode),
                GattStageTimeout);
            if (status != GattCommunicationStatus.Success)
            {
                LogBleDebug($"connect failed: notify subscribe status={status}");
                DisconnectCore(false);
                ErrorOccurred?.Invoke($"蓝牙通知订阅失败: {status}");
                ConnectionStatusChanged?.Invoke(false);
                return false;
            }

            _isConnected = true;
            LogBleDebug($"connect success id={_deviceId} name={_displayName}");
            ConnectionStatusChanged?.Invoke(true);
            return true;
        }
        catch (Exception ex)
        {
            LogBleDebug($"connect exception id={_deviceId} name={_displayName} type={ex.GetType().Name} hresult=0x{ex.HResult:X8} message={ex.Message}");
            DisconnectCore(false);
            ErrorOccurred?.Invoke("蓝牙连接失败: " + ex.Message);
            ConnectionStatusChanged?.Invoke(false);
            return false;
        }
    }

    /// <summary>
    /// Picks a write mode per frame from the characteristic's properties and the constructor
    /// preference, then falls back to the other mode when the first returns a GATT error status. A
    /// null status means a timeout; that ends the attempt, because the bytes may already have gone
    /// out. An empty frame or a missing characteristic returns false without an error event.
    /// </summary>
    public async Task<bool> SendAsync(byte[] data)
    {
        if (_writeCharacteristic == null || data.Length == 0)
            return false;

        try
        {
            var writeProperties = _writeCharacteristic.CharacteristicProperties;
            GattCommunicationStatus? lastFailure = null;
            // Frames starting D3 91 take a special path only when without-response is preferred.
            // They get a 0x00 byte prepended, go out with WriteWithResponse only, and a timeout
            // counts as sent.
            var useWriteWithResponseOnly = ShouldUseTglD391WriteWithResponseOnly(data);
            // Without-response goes first only if requested, not overridden by the D391 path, and
            // supported by the characteristic.
            var preferWriteWithoutResponse = _preferWriteWithoutResponse
                && !useWriteWithResponseOnly
                && writeProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse);
            var wireData = useWriteWithResponseOnly
                ? BuildTglD391BleWireData(data)
                : data;
            var sequence = Interlocked.Increment(ref _writeSequence);
            var frameDescription = DescribeFrame(data);
            var writeStrategy = useWriteWithResponseOnly
                ? "WriteWithResponseOnly(TGL-D391+00-prefix)"
                : preferWriteWithoutResponse
                    ? "WriteWithoutResponse>WriteWithResponse"
                    : "WriteWithResponse>WriteWithoutResponse";
            LogBleDebug(
                $"TX#{sequence} start frame={frameDescription} len={data.Length} wireLen={wireData.Length} writeProps={writeProperties} strategy={writeStrategy} " +
                $"connected={_device?.ConnectionStatus.ToString() ?? "<none>"} mtu={TryGetMtuText(_session)} data={BitConverter.ToString(data)} wire={BitConverter.ToString(wireData)}");

            // After an unknown-outcome timeout, ordinary frames are refused until a reconnect,
            // while a D391 frame clears the flag and goes ahead.
            if (Volatile.Read(ref _writeChannelStuck))
            {
                if (useWriteWithResponseOnly)
                {
                    LogBleDebug($"TX#{sequence} clearing previous unknown write state for TGL D391 WriteWithResponse retry");
                    Volatile.Write(ref _writeChannelStuck, false);
                }
                else
                {
                    LogBleDebug($"TX#{sequence} blocked: previous BLE write timed out and channel state is unknown; reconnect required data={BitConverter.ToString(data)}");
                    ErrorOccurred?.Invoke("蓝牙写入状态未知，请断开后重新连接设备再测量");
                    return false;
                }
            }

            // Attempt order is without-response if preferred, then with-response, then the
            // without-response attempt that was not tried first. Example: with the preference off
            // and properties Write|WriteWithoutResponse, a with-response GATT error leads to one
            // without-response attempt.
            if (preferWriteWithoutResponse)
            {
                LogBleDebug($"TX#{sequence} attempt mode=WriteWithoutResponse len={wireData.Length}");
                var status = await WriteValueWithTimeoutAsync(
                    wireData,
                    GattWriteOption.WriteWithoutResponse,
                    sequence,
                    GattWriteTimeout);
                if (IsGattSuccess(status))
                {
                    LogBleDebug($"TX#{sequence} ok mode=WriteWithoutResponse len={wireData.Length}");
                    return true;
                }

                // The timeout already marked the channel stuck inside WriteValueWithTimeoutAsync,
                // so this send fails and the next ordinary send is refused.
                if (status == null)
                {
                    LogBleDebug($"TX#{sequence} abort timeout mode=WriteWithoutResponse len={data.Length}; not assuming queued");
                    return false;
                }

                LogBleDebug($"TX#{sequence} WriteWithoutResponse status={FormatGattStatus(status)}");
                lastFailure = status;
            }

            if (writeProperties.HasFlag(GattCharacteristicProperties.Write))
            {
                LogBleDebug($"TX#{sequence} attempt mode=WriteWithResponse len={wireData.Length}");
                // For D391 frames the timeout does not mark the channel stuck, so later sends are
                // not blocked.
                var status = await WriteValueWithTimeoutAsync(
                    wireData,
                    GattWriteOption.WriteWithResponse,
                    sequence,
                    GattWriteTimeout,
                    markChannelStuckOnTimeout: !useWriteWithResponseOnly);
                if (IsGattSuccess(status))
                {
                    LogBleDebug($"TX#{sequence} ok mode=WriteWithResponse len={wireData.Length}");
                    return true;
                }

                if (status == null)
                {
                    // A D391 timeout returns true, so the caller goes on waiting for a reply
                    // notification instead of treating the frame as lost.
                    if (useWriteWithResponseOnly)
                    {
                        LogBleDebug($"TX#{sequence} D391 WriteWithResponse timed out; treating as unconfirmed and waiting for notify. " +
                                    "Do not use serial TX during this test, or DBG2/D391 replies may come from CP210x.");
                        return true;
                    }

                    LogBleDebug($"TX#{sequence} abort timeout mode=WriteWithResponse len={data.Length}; write result is unknown");
                    return false;
                }

                LogBleDebug($"TX#{sequence} WriteWithResponse status={FormatGattStatus(status)}");

                // A D391 frame that got a GATT error stops here and never falls back to
                // WriteWithoutResponse.
                if (useWriteWithResponseOnly)
                {
                    ErrorOccurred?.Invoke("蓝牙发送失败: " + status);
                    return false;
                }

                lastFailure = status;
            }

            // Reached for a D391 frame only when the characteristic lacks the Write property,
            // since every other D391 outcome has already returned above.
            if (useWriteWithResponseOnly)
            {
                ErrorOccurred?.Invoke("蓝牙发送失败: FFE1 特征不支持 WriteWithResponse");
                return false;
            }

            // Fallback without-response attempt, made only when that mode was not already tried
            // first.
            if (!useWriteWithResponseOnly
                && !preferWriteWithoutResponse
                && writeProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
            {
                LogBleDebug($"TX#{sequence} attempt mode=WriteWithoutResponse len={wireData.Length}");
                var status = await WriteValueWithTimeoutAsync(
                    wireData,
                    GattWriteOption.WriteWithoutResponse,
                    sequence,
                    GattWriteTimeout);
                if (IsGattSuccess(status))
                {
                    LogBleDebug($"TX#{sequence} ok mode=WriteWithoutResponse len={wireData.Length}");
                    return true;
                }

                if (status == null)
                {
                    LogBleDebug($"TX#{sequence} abort timeout mode=WriteWithoutResponse len={data.Length}; not assuming queued");
                    return false;
                }

                LogBleDebug($"TX#{sequence} WriteWithoutResponse status={FormatGattStatus(status)}");
                lastFailure = status;
            }

            // lastFailure holds the status of the last attempt made; if no mode was available, the
            // message says FFE1 does not support writing.
            ErrorOccurred?.Invoke("蓝牙发送失败: " + (lastFailure?.ToString() ?? "FFE1 特征不支持写入"));
            return false;
        }
        catch (Exception ex)
        {
            LogBleDebug($"TX exception type={ex.GetType().Name} hresult=0x{ex.HResult:X8} message={ex.Message}");
            // A success-like exception returns true with no ErrorOccurred event.
            if (LooksLikeSuccessfulWinRtCompletion(ex))
            {
                // Some BLE stacks report a successful write through an exception-style WinRT completion.
                return true;
            }

            ErrorOccurred?.Invoke("蓝牙发送失败: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Both conditions are required; without the without-response preference, D391 frames are sent
    /// like any other frame.
    /// </summary>
    private bool ShouldUseTglD391WriteWithResponseOnly(byte[] data)
        => _preferWriteWithoutResponse && IsD391Frame(data);

    private static bool IsD391Frame(byte[] data) =>
        data.Length >= 2 && data[0] == 0xD3 && data[1] == 0x91;

    /// <summary>
    /// Example: D3 91 05 becomes 00 D3 91 05 on the wire, so wireLen is one more than len, and the
    /// caller's array is left unchanged.
    /// </summary>
    private static byte[] BuildTglD391BleWireData(byte[] data)
    {
        var wire = new byte[data.Length + 1];
        wire[0] = 0x00;
        System.Buffer.BlockCopy(data, 0, wire, 1, data.Length);
        return wire;
    }

    /// <summary>
    /// Returns null on a timeout or when no characteristic is held, and otherwise the GATT status.
    /// Exceptions are logged and rethrown to SendAsync's catch. The gate is released in finally
    /// even after a timeout, so the next write can start while the timed-out one may still be
    /// running.
    /// </summary>
    private async Task<GattCommunicationStatus?> WriteValueWithTimeoutAsync(
        byte[] data,
        GattWriteOption option,
        int sequence,
        TimeSpan timeout,
        bool markChannelStuckOnTimeout = true)
    {
        if (_writeCharacteristic == null)
            return null;

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Wait(0) tries the gate without blocking, only so that a queued write is logged; the
        // async wait after it has no timeout.
        if (!_writeGate.Wait(0))
        {
            LogBleDebug($"TX#{sequence} waiting for previous BLE write");
            await _writeGate.WaitAsync();
        }

        try
        {
            LogBleDebug($"TX#{sequence} write begin mode={option} len={data.Length}");
            var writeTask = _writeCharacteristic.WriteValueAsync(CreateBuffer(data), option).AsTask();
            // The write is not cancelled on timeout; it keeps running, and
            // TrackLateWriteCompletion logs how it ends.
            var completed = await Task.WhenAny(writeTask, Task.Delay(timeout));
            if (completed != writeTask)
            {
                LogBleDebug($"TX#{sequence} {option} timeout after {timeout.TotalSeconds:0.#}s len={data.Length} elapsedMs={stopwatch.ElapsedMilliseconds}");
                if (markChannelStuckOnTimeout)
                {
                    Volatile.Write(ref _writeChannelStuck, true);
                    LogBleDebug($"TX#{sequence} channel marked stuck: reconnect required before next BLE write");
                }
                else
                {
                    LogBleDebug($"TX#{sequence} channel kept usable after timeout; write result is unconfirmed");
                }
                TrackLateWriteCompletion(writeTask, option, data.Length, sequence);
                return null;
            }

            var status = await writeTask;
            LogBleDebug($"TX#{sequence} write end mode={option} len={data.Length} status={FormatGattStatus(status)} elapsedMs={stopwatch.ElapsedMilliseconds}");
            return status;
        }
        catch (Exception ex)
        {
            LogBleDebug($"TX#{sequence} write exception mode={option} len={data.Length} elapsedMs={stopwatch.ElapsedMilliseconds} type={ex.GetType().Name} hresult=0x{ex.HResult:X8} message={ex.Message}");
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Only logs the outcome. A late success does not clear _writeChannelStuck, so a stuck channel
    /// still needs a reconnect.
    /// </summary>
    private static void TrackLateWriteCompletion(Task<GattCommunicationStatus> writeTask, GattWriteOption option, int length, int sequence)
    {
        _ = writeTask.ContinueWith(
            task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    LogBleDebug($"TX#{sequence} late completion mode={option} len={length} status={FormatGattStatus(task.Result)}");
                }
                else if (task.Exception is { } ex)
                {
                    var baseEx = ex.GetBaseException();
                    LogBleDebug($"TX#{sequence} late exception mode={option} len={length} type={baseEx.GetType().Name} hresult=0x{baseEx.HResult:X8} message={baseEx.Message}");
                }
                else if (task.IsCanceled)
                {
                    LogBleDebug($"TX#{sequence} late canceled mode={option} len={length}");
                }
            },
            TaskScheduler.Default);
    }

    /// <summary>
    /// Log label from the first two bytes. Sending behaviour changes only through IsD391Frame,
    /// which checks the same D3 91 prefix.
    /// </summary>
    private static string DescribeFrame(byte[] data)
    {
        if (data.Length >= 2 && data[0] == 0xD3 && data[1] == 0x91) return "TGL-D391";
        if (data.Length >= 2 && data[0] == 0x55 && data[1] == 0x04) return "TGL-DeviceInfo";
        if (data.Length >= 2 && data[0] == 0xAA && data[1] == 0x55) return "ESP32-V3";
        if (data.Length >= 2 && data[0] == 0x5A && data[1] == 0xA5) return "Gloss-Legacy";
        return "Raw";
    }

    /// <summary>
    /// Unlike the internal teardown during connect, this raises ConnectionStatusChanged(false),
    /// even when no connection was open.
    /// </summary>
    public void Disconnect()
    {
        DisconnectCore(true);
    }

    /// <summary>
    /// Bypasses the system cache so the device itself is queried; returns the first match, or null
    /// on a non-success status or an empty result.
    /// </summary>
    private static async Task<GattCharacteristic?> GetCharacteristicAsync(GattDeviceService service, Guid uuid)
    {
        var result = await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached);
        LogBleDebug($"characteristic lookup uuid={uuid} status={result.Status} count={result.Characteristics.Count}");
        return result.Status == GattCommunicationStatus.Success && result.Characteristics.Count > 0
            ? result.Characteristics[0]
            : null;
    }

    /// <summary>
    /// A failed enumeration returns null, which makes ConnectAsync fail with the
    /// missing-characteristic error. Each listed characteristic is logged to show what the device
    /// offers.
    /// </summary>
    private static async Task<GattCharacteristic?> ResolveNotifyCharacteristicAsync(
        GattDeviceService service,
        GattCharacteristic? preferredCharacteristic)
    {
        if (preferredCharacteristic != null && SupportsNotifyOrIndicate(preferredCharacteristic))
        {
            LogBleDebug($"notify fallback uses write characteristic uuid={preferredCharacteristic.Uuid} props={preferredCharacteristic.CharacteristicProperties}");
            return preferredCharacteristic;
        }

        var result = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
        LogBleDebug($"notify fallback enumerate status={result.Status} count={result.Characteristics.Count}");
        if (result.Status != GattCommunicationStatus.Success)
            return null;

        foreach (var candidate in result.Characteristics)
        {
            LogBleDebug($"service characteristic uuid={candidate.Uuid} props={candidate.CharacteristicProperties}");
        }

        return result.Characteristics.FirstOrDefault(SupportsNotifyOrIndicate);
    }

    private static bool SupportsNotifyOrIndicate(GattCharacteristic characteristic)
    {
        var properties = characteristic.CharacteristicProperties;
        return properties.HasFlag(GattCharacteristicProperties.Notify)
               || properties.HasFlag(GattCharacteristicProperties.Indicate);
    }

    private static GattClientCharacteristicConfigurationDescriptorValue GetNotifyConfigurationValue(GattCharacteristic characteristic)
    {
        var properties = characteristic.CharacteristicProperties;
        return properties.HasFlag(GattCharacteristicProperties.Notify)
            ? GattClientCharacteristicConfigurationDescriptorValue.Notify
            : GattClientCharacteristicConfigurationDescriptorValue.Indicate;
    }

    /// <summary>
    /// Each attempt first asks for the service by UUID, then lists all services and matches the
    /// UUID, both uncached. After a failed attempt n (counting from 0) it waits 300 + 250·n ms, for
    /// example 1050 ms after the fourth.
    /// </summary>
    private static async Task<GattDeviceService?> FindServiceAsync(BluetoothLEDevice device, Guid uuid)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var byUuid = await device.GetGattServicesForUuidAsync(uuid, BluetoothCacheMode.Uncached);
            LogBleDebug($"service lookup attempt={attempt + 1} byUuid status={byUuid.Status} count={byUuid.Services.Count}");
            if (byUuid.Status == GattCommunicationStatus.Success && byUuid.Services.Count > 0)
                return byUuid.Services[0];

            var all = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            LogBleDebug($"service lookup attempt={attempt + 1} all status={all.Status} count={all.Services.Count}");
            if (all.Status == GattCommunicationStatus.Success)
            {
                var matched = all.Services.FirstOrDefault(s => s.Uuid == uuid);
                if (matched != null)
                    return matched;
            }

            await Task.Delay(300 + attempt * 250);
        }

        return null;
    }

    /// <summary>
    /// On a timeout the operation keeps running. If it later succeeds with a disposable result such
    /// as a device, session or service, that object is disposed so it is not left open. The
    /// TimeoutException then reaches ConnectAsync's catch.
    /// </summary>
    private static async Task<T> RunConnectStageAsync<T>(
        string stage,
        Func<Task<T>> operation,
        TimeSpan? timeout = null)
    {
        var actualTimeout = timeout ?? ConnectStageTimeout;
        LogBleDebug($"connect stage begin: {stage}");
        var task = operation();
        var completed = await Task.WhenAny(task, Task.Delay(actualTimeout));
        if (completed != task)
        {
            LogBleDebug($"connect stage timeout: {stage} after {actualTimeout.TotalSeconds:0.#}s");
            _ = task.ContinueWith(
                static lateTask =>
                {
                    if (lateTask.IsCompletedSuccessfully && lateTask.Result is IDisposable disposable)
                        disposable.Dispose();
                },
                TaskScheduler.Default);
            throw new TimeoutException($"BLE {stage} timeout after {actualTimeout.TotalSeconds:0.#}s");
        }

        try
        {
            var result = await task;
            LogBleDebug($"connect stage end: {stage}");
            return result;
        }
        catch (Exception ex)
        {
            LogBleDebug($"connect stage exception: {stage} type={ex.GetType().Name} hresult=0x{ex.HResult:X8} message={ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Copies the bytes into a WinRT IBuffer, the form WriteValueAsync accepts.
    /// </summary>
    private static IBuffer CreateBuffer(byte[] data)
    {
        var writer = new DataWriter();
        writer.WriteBytes(data);
        return writer.DetachBuffer();
    }

    /// <summary>
    /// Checks the enum value and also its name, so a status whose name is "Succeed" is accepted
    /// too.
    /// </summary>
    private static bool IsGattSuccess(GattCommunicationStatus? status)
    {
        if (status == null)
            return false;

        var text = status.Value.ToString();
        return status.Value == GattCommunicationStatus.Success
               || text.Equals("Success", StringComparison.OrdinalIgnoreCase)
               || text.Equals("Succeed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null is how WriteValueWithTimeoutAsync reports a timeout, so it prints as Timeout.
    /// </summary>
    private static string FormatGattStatus(GattCommunicationStatus? status)
    {
        return status?.ToString() ?? "Timeout";
    }

    /// <summary>
    /// HResult 0 counts as success outright. Otherwise the message must mention "Success" or
    /// "Succeed" and must not contain "unsuccess", so "Unsuccessful" is rejected.
    /// </summary>
    private static bool LooksLikeSuccessfulWinRtCompletion(Exception ex)
    {
        var message = ex.Message ?? string.Empty;
        return ex.HResult == 0
               || (!message.Contains("unsuccess", StringComparison.OrdinalIgnoreCase)
                   && (message.Contains("Success", StringComparison.OrdinalIgnoreCase)
                       || message.Contains("Succeed", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Scans actively for a fixed time (3500 ms by default) and folds every advertisement into one
    /// candidate per address under a lock, because Received can fire while the method is awaiting.
    /// Only candidates that showed FFE0, in the UUID list or in service data, are returned, with
    /// ids in the bleaddr: form that ConnectAsync parses back.
    /// </summary>
    private static async Task<IReadOnlyList<DeviceTransportDescriptor>> ScanAdvertisementsAsync(int scanMilliseconds = 3500)
    {
        var found = new Dictionary<ulong, BleAdvertisementCandidate>();
        var sync = new object();
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active
        };

        watcher.Received += (_, args) =>
        {
            var localName = args.Advertisement.LocalName;
            var productIdentity = ReadProductIdentity(args.Advertisement);
            var hasService = args.Advertisement.ServiceUuids.Any(uuid => uuid == ServiceUuid) || productIdentity.HasServiceUuid;
            var isConnectable = IsConnectableAdvertisement(args.AdvertisementType);
            lock (sync)
            {
                if (!found.TryGetValue(args.BluetoothAddress, out var candidate))
                {
                    candidate = new BleAdvertisementCandidate { Address = args.BluetoothAddress };
                    found[args.BluetoothAddress] = candidate;
                }

                // A later packet overwrites name, kind or type only when it carries one.
                // HasService and IsConnectable accumulate with |=, so once true they stay true.
                if (!string.IsNullOrWhiteSpace(localName))
                    candidate.Name = localName;
                candidate.HasService |= hasService;
                if (productIdentity.ProductKind != ProductKind.Unknown)
                    candidate.ProductKind = productIdentity.ProductKind;
                if (productIdentity.ProductType.HasValue)
                    candidate.ProductType = productIdentity.ProductType;
                // When the service is known but no data section gave a kind, the name decides. For
                // example, a name starting with "TGL" sets Transmittance, and type 1 unless a type
                // was already read.
                if (candidate.HasService && candidate.ProductKind == ProductKind.Unknown)
                {
                    var nameIdentity = TryParseNameFallbackProductIdentity(candidate.Name);
                    if (nameIdentity.ProductKind != ProductKind.Unknown)
                    {
                        candidate.ProductKind = nameIdentity.ProductKind;
                        candidate.ProductType ??= nameIdentity.ProductType;
                    }
                }

                candidate.IsConnectable |= isConnectable;
                // Signal strength always reflects the latest packet received.
                candidate.RawSignalStrengthInDBm = args.RawSignalStrengthInDBm;
            }
        };

        try
        {
            LogBleDebug("advertisement scan start");
            watcher.Start();
            await Task.Delay(scanMilliseconds);
        }
        catch (Exception ex)
        {
            LogBleDebug($"advertisement scan failed: {ex.Message}");
        }
        finally
        {
            // Stop is called only on a started watcher, so a watcher whose Start failed is not
            // stopped.
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                watcher.Stop();
        }

        lock (sync)
        {
            var descriptors = found.Values
                .Where(IsAcceptedInstrumentAdvertisement)
                .Select(candidate =>
                {
                    // Unnamed devices get a label built from the address as 12 hex digits.
                    var name = string.IsNullOrWhiteSpace(candidate.Name)
                        ? $"BLE Device {candidate.Address:X12}"
                        : candidate.Name;
                    var description = candidate.HasService
                        ? BuildBleAdvertisementDescription(candidate)
                        : "Discovered BLE advertisement";
                    var model = ResolveBleProductModelName(candidate.ProductKind, candidate.ProductType);
                    return new DeviceTransportDescriptor(
                        DeviceTransportKind.BluetoothLe,
                        FormatBluetoothAddressId(candidate.Address),
                        name,
                        description,
                        model,
                        "",
                        candidate.ProductKind);
                })
                .ToArray();
            LogBleDebug($"advertisement candidates={found.Count}, accepted={descriptors.Length}");
            return descriptors;
        }
    }

    /// <summary>
    /// Decides by the enum name: it must contain "Connectable" but not "NonConnectable". For
    /// example, ConnectableUndirected passes and NonConnectableUndirected does not.
    /// </summary>
    private static bool IsConnectableAdvertisement(BluetoothLEAdvertisementType advertisementType)
    {
        var value = advertisementType.ToString();
        return value.Contains("Connectable", StringComparison.OrdinalIgnoreCase)
               && !value.Contains("NonConnectable", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPreferredInstrument(DeviceTransportDescriptor device) =>
        device.Kind == DeviceTransportKind.BluetoothLe;

    private static bool IsAcceptedInstrumentAdvertisement(BleAdvertisementCandidate candidate) =>
        candidate.HasService;

    /// <summary>
    /// Walks the data sections in order and merges each result, so a later section's kind or type
    /// wins, and the service flag stays set once any section sets it.
    /// </summary>
    private static BleProductIdentity ReadProductIdentity(BluetoothLEAdvertisement advertisement)
    {
        var identity = new BleProductIdentity(false, ProductKind.Unknown, null);
        foreach (var section in advertisement.DataSections)
        {
            var sectionIdentity = section.DataType switch
            {
                ServiceData16BitAdType => ParseServiceDataProductIdentity(ReadDataSectionBytes(section.Data)),
                ManufacturerSpecificAdType => ParseManufacturerProductIdentity(ReadDataSectionBytes(section.Data)),
                _ => new BleProductIdentity(false, ProductKind.Unknown, null)
            };
            identity = MergeProductIdentity(identity, sectionIdentity);
        }

        return identity;
    }

    private static BleProductIdentity MergeProductIdentity(BleProductIdentity current, BleProductIdentity next)
    {
        return new BleProductIdentity(
            current.HasServiceUuid || next.HasServiceUuid,
            next.ProductKind != ProductKind.Unknown ? next.ProductKind : current.ProductKind,
            next.ProductType ?? current.ProductType);
    }

    /// <summary>
    /// Layout checked: bytes 0–1 are the 16-bit UUID little-endian, 2–3 the marker pair, 5 the kind
    /// code, 6 an optional type where 0 means none; byte 4 is not read. Example: E0 FF, the
    /// markers, xx, 02, 2A gives HasServiceUuid, Colorimeter and type 42.
    /// </summary>
    private static BleProductIdentity ParseServiceDataProductIdentity(byte[] data)
    {
        if (data.Length < 2)
            return new BleProductIdentity(false, ProductKind.Unknown, null);

        var uuid = (ushort)(data[0] | (data[1] << 8));
        if (uuid != ShortServiceUuid)
            return new BleProductIdentity(false, ProductKind.Unknown, null);

        // The UUID already matched, so a short or unmarked payload still reports the service, but
        // with no product.
        if (data.Length < 6 || data[2] != ProductIdentityMagic1 || data[3] != ProductIdentityMagic2)
            return new BleProductIdentity(true, ProductKind.Unknown, null);

        var kind = ToProductKind(data[5]);
        byte? type = data.Length >= 7 && data[6] != 0 ? data[6] : null;
        return new BleProductIdentity(true, kind, type);
    }

    /// <summary>
    /// Same offsets as service data, but bytes 0–1 are not checked and the result never sets the
    /// service flag, so manufacturer data alone does not make a candidate accepted.
    /// </summary>
    private static BleProductIdentity ParseManufacturerProductIdentity(byte[] data)
    {
        if (data.Length < 6 || data[2] != ProductIdentityMagic1 || data[3] != ProductIdentityMagic2)
            return new BleProductIdentity(false, ProductKind.Unknown, null);

        var kind = ToProductKind(data[5]);
        byte? type = data.Length >= 7 && data[6] != 0 ? data[6] : null;
        return new BleProductIdentity(false, kind, type);
    }

    /// <summary>
    /// Copies the whole section payload into a new array.
    /// </summary>
    private static byte[] ReadDataSectionBytes(IBuffer buffer)
    {
        var reader = DataReader.FromBuffer(buffer);
        var values = new byte[reader.UnconsumedBufferLength];
        reader.ReadBytes(values);
        return values;
    }

    /// <summary>
    /// Codes outside 1–4 give Unknown, which leaves any earlier kind in place when merging.
    /// </summary>
    private static ProductKind ToProductKind(byte code) => code switch
    {
        1 => ProductKind.Gloss,
        2 => ProductKind.Colorimeter,
        3 => ProductKind.Reflectance,
        4 => ProductKind.Transmittance,
        _ => ProductKind.Unknown
    };

    /// <summary>
    /// Only transmittance can be inferred from a name: a trimmed name starting with TGL, or
    /// containing either of the two listed words, case-insensitively.
    /// </summary>
    private static BleProductIdentity TryParseNameFallbackProductIdentity(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return new BleProductIdentity(false, ProductKind.Unknown, null);

        var text = name.Trim();
        if (text.StartsWith("TGL", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Transmittance", StringComparison.OrdinalIgnoreCase)
            || text.Contains("透光", StringComparison.OrdinalIgnoreCase))
        {
            return new BleProductIdentity(false, ProductKind.Transmittance, 1);
        }

        return new BleProductIdentity(false, ProductKind.Unknown, null);
    }

    private static string BuildBleAdvertisementDescription(BleAdvertisementCandidate candidate)
    {
        var product = candidate.ProductKind != ProductKind.Unknown
            ? candidate.ProductKind.ToString()
            : "unknown product";
        var type = candidate.ProductType.HasValue
            ? $", productType={candidate.ProductType.Value}"
            : "";
        return $"Discovered BLE service FFE0, product={product}{type}, RSSI {candidate.RawSignalStrengthInDBm} dBm, connectable={candidate.IsConnectable}";
    }

    /// <summary>
    /// Returns an empty string for Unknown kind. Colorimeter types 41–52 map to fixed model names
    /// and other positive types to "Colorimeter-n". Transmittance type 1 is "TGL" and other
    /// positive types are "TGL-n". A null or 0 type gives the generic name.
    /// </summary>
    private static string ResolveBleProductModelName(ProductKind productKind, byte? productType)
    {
        return productKind switch
        {
            ProductKind.Colorimeter => productType switch
            {
                41 => "BSL-10",
                42 => "BSL-20",
                43 => "BSL-30",
                44 => "BSY-10",
                45 => "BSY-20",
                46 => "BSY-30",
                47 => "BSL-101",
                48 => "BSL-201",
                49 => "BSL-301",
                50 => "BSY-101",
                51 => "BSY-201",
                52 => "BSY-301",
                var value when value > 0 => $"Colorimeter-{value}",
                _ => "Colorimeter"
            },
            ProductKind.Gloss => productType is > 0 ? $"Gloss-{productType}" : "Gloss Meter",
            ProductKind.Reflectance => productType is > 0 ? $"Reflectance-{productType}" : "Reflectance Meter",
            ProductKind.Transmittance => productType switch
            {
                1 => "TGL",
                var value when value > 0 => $"TGL-{value}",
                _ => "Transmittance Meter"
            },
            _ => ""
        };
    }

    /// <summary>
    /// Appends one timestamped line per call; any I/O exception is swallowed, so logging never
    /// throws into BLE code.
    /// </summary>
    private static void LogBleDebug(string message)
    {
        try
        {
            var path = DeviceLogPaths.GetLogFilePath("ble_debug.log");
            File.AppendAllText(
                path,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} pid={Environment.ProcessId} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads MaxPduSize through reflection, so a missing property or any failure yields "unknown"
    /// instead of an exception.
    /// </summary>
    private static string TryGetMtuText(GattSession? session)
    {
        if (session == null)
            return "unknown";

        try
        {
            var property = session.GetType().GetProperty("MaxPduSize");
            return property?.GetValue(session)?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// X12 pads to 12 hex digits, for example 0x1A2B3C4D5E6F becomes bleaddr:1A2B3C4D5E6F;
    /// TryParseBluetoothAddress reverses this.
    /// </summary>
    private static string FormatBluetoothAddressId(ulong bluetoothAddress)
        => $"bleaddr:{bluetoothAddress:X12}";

    /// <summary>
    /// The prefix match ignores case. A non-hex remainder or a value over 64 bits returns null, and
    /// the id is then opened with FromIdAsync.
    /// </summary>
    private static ulong? TryParseBluetoothAddress(string id)
    {
        const string prefix = "bleaddr:";
        if (!id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        return ulong.TryParse(
            id[prefix.Length..],
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Copies each payload into a new array before raising DataReceived. An exception from reading
    /// or from a handler is reported through ErrorOccurred and not thrown back to the BLE stack.
    /// </summary>
    private void NotifyCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        try
        {
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            var data = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(data);
            LogBleDebug($"RX notify len={data.Length} data={BitConverter.ToString(data)}");
            DataReceived?.Invoke(data);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke("蓝牙接收失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Raises an event only when the state actually flips. This handler is attached during
    /// ConnectAsync, so a Connected report can set _isConnected before the connect sequence
    /// finishes.
    /// </summary>
    private void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected && !_isConnected)
        {
            _isConnected = true;
            ConnectionStatusChanged?.Invoke(true);
        }
        else if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected && _isConnected)
        {
            _isConnected = false;
            ConnectionStatusChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Detaches handlers before disposing the objects they belong to, then disposes in reverse
    /// order of acquisition: service, session, device. Characteristics are only dropped. Clearing
    /// the stuck flag here means a reconnect is what unblocks ordinary writes.
    /// </summary>
    private void DisconnectCore(bool raiseEvent)
    {
        if (_notifyCharacteristic != null)
        {
            _notifyCharacteristic.ValueChanged -= NotifyCharacteristic_ValueChanged;
        }

        if (_device != null)
        {
            _device.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
        }

        _notifyCharacteristic = null;
        _writeCharacteristic = null;
        _service?.Dispose();
        _service = null;
        _session?.Dispose();
        _session = null;
        _device?.Dispose();
        _device = null;
        _isConnected = false;
        Volatile.Write(ref _writeChannelStuck, false);

        if (raiseEvent)
            ConnectionStatusChanged?.Invoke(false);
    }

    /// <summary>
    /// Same as Disconnect, so disposing also raises ConnectionStatusChanged(false).
    /// </summary>
    public void Dispose()
    {
        Disconnect();
    }

    /// <summary>
    /// Result of parsing one advertisement section or a name; a null ProductType means no type was
    /// given.
    /// </summary>
    private readonly struct BleProductIdentity
    {
        public BleProductIdentity(bool hasServiceUuid, ProductKind productKind, byte? productType)
        {
            HasServiceUuid = hasServiceUuid;
            ProductKind = productKind;
            ProductType = productType;
        }

        public bool HasServiceUuid { get; }
        public ProductKind ProductKind { get; }
        public byte? ProductType { get; }
    }

    /// <summary>
    /// Per-address accumulator that ScanAdvertisementsAsync changes and reads only under its lock.
    /// </summary>
    private sealed class BleAdvertisementCandidate
    {
        public ulong Address { get; init; }
        public string Name { get; set; } = "";
        public bool HasService { get; set; }
        public ProductKind ProductKind { get; set; } = ProductKind.Unknown;
        public byte? ProductType { get; set; }
        public bool IsConnectable { get; set; }
        public short RawSignalStrengthInDBm { get; set; }
    }
}
