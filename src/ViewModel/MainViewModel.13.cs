// 光泽度Pro 主 ViewModel（MVVM 框架）
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Core.Products;
using 光泽度Pro.ViewModel.Services;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Core.Localization;
using 光泽度Pro.ViewModel.Common;

namespace 光泽度Pro.ViewModel;

public class DevicePortOption
{
    public DevicePortOption(
        DeviceTransportKind kind,
        string portName,
        string displayName,
        string description,
        string modelName = "",
        string serialNumber = "",
        ProductKind productKind = ProductKind.Unknown,
        ProductProbeResult? probeResult = null)
    {
        Kind = kind;
        PortName = portName;
        DisplayName = displayName;
        Description = description;
        ModelName = modelName;
        SerialNumber = serialNumber;
        ProductKind = productKind;
        ProbeResult = probeResult;
    }

    public DeviceTransportKind Kind { get; }

    public string PortName { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public string ModelName { get; }

    public string SerialNumber { get; }

    public ProductKind ProductKind { get; }

    public ProductProbeResult? ProbeResult { get; }

    public string SelectionKey => $"{Kind}:{PortName}";

    public string TransportBadgeText => Kind switch
    {
        DeviceTransportKind.BluetoothLe => "BLE",
        DeviceTransportKind.Wifi => "WiFi",
        _ => "USB"
    };

    public string TransportBadgeBackground => Kind switch
    {
        DeviceTransportKind.BluetoothLe => "#1D4ED8",
        DeviceTransportKind.Wifi => "#047857",
        _ => "#7C3AED"
    };

    public string TransportBadgeBorder => Kind switch
    {
        DeviceTransportKind.BluetoothLe => "#60A5FA",
        DeviceTransportKind.Wifi => "#34D399",
        _ => "#C4B5FD"
    };

    public string TransportDescription => Kind switch
    {
        DeviceTransportKind.BluetoothLe => "Bluetooth LE",
        DeviceTransportKind.Wifi => "WiFi",
        _ => "USB Serial"
    };

    public DeviceTransportDescriptor ToDescriptor()
    {
        return new DeviceTransportDescriptor(Kind, PortName, DisplayName, Description, ModelName, SerialNumber, ProductKind);
    }

    public override string ToString() => DisplayName;
}

public class ProductSelectionOption
{
    public ProductSelectionOption(ProductKind kind, string displayName, string shortName)
    {
        Kind = kind;
        DisplayName = displayName;
        ShortName = shortName;
    }

    public ProductKind Kind { get; }

    public string DisplayName { get; }

    public string ShortName { get; }

    public static ProductSelectionOption From(ProductDefinition definition, string language)
    {
        var zh = language == "zh";
        return new ProductSelectionOption(
            definition.Kind,
            zh ? definition.DisplayNameZh : definition.DisplayNameEn,
            zh ? definition.ShortNameZh : definition.ShortNameEn);
    }

    public override string ToString() => DisplayName;
}

public partial class MainViewModel : ObservableObject,
    IRecipient<GlossDataMessage>,
    IRecipient<TransmittanceDataMessage>,
    IRecipient<TransmittanceDeviceInfoMessage>,
    IRecipient<DeviceIdentifiedMessage>,
    IDisposable
{
    [RelayCommand]
    private void SelectTransmittanceChannel(string? channel)
    {
        var normalizedChannel = NormalizeTransmittanceChannel(channel);
        if (!_transmittanceSupportedChannels.Contains(normalizedChannel))
        {
            SetLed("WARN", "Channel unavailable");
            return;
        }

        _transmittanceCurrentChannel = normalizedChannel;
        NotifyTransmittanceProperties();
        if (Device.IsConnected && !IsMeasuring)
        {
            AppendLog($"Transmittance channel: {TransmittanceCurrentChannelText}");
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoPreviousHistoryPage))]
    private void FirstHistoryPage()
    {
        SetHistoryPageIndex(0);
    }

    [RelayCommand(CanExecute = nameof(CanGoPreviousHistoryPage))]
    private void PreviousHistoryPage()
    {
        SetHistoryPageIndex(HistoryPageIndex - 1);
    }

    [RelayCommand(CanExecute = nameof(CanGoNextHistoryPage))]
    private void NextHistoryPage()
    {
        SetHistoryPageIndex(HistoryPageIndex + 1);
    }

    [RelayCommand(CanExecute = nameof(CanGoNextHistoryPage))]
    private void LastHistoryPage()
    {
        SetHistoryPageIndex(HistoryPageCount - 1);
    }

    [RelayCommand]
    private async Task LoadMyDevicesAsync()
    {
        await UpdateFilteredMyDevicesAsync();
    }

    [RelayCommand]
    private async Task BindCurrentDeviceAsync()
    {
        if (!Device.IsConnected || string.IsNullOrWhiteSpace(Device.SerialNumber))
        {
            LastConnectionError = "当前未连接到可绑定设备";
            return;
        }

        var session = await _authService.LoadSessionAsync();
        if (session is null)
        {
            LastConnectionError = "请先登录账户，再进行绑定";
            return;
        }

        try
        {
            var boundDevice = await _boundDeviceService.BindCurrentDeviceAsync(
                session,
                CreateCurrentDeviceDescriptor());
            LastConnectionError = $"设备已绑定到当前账户: {boundDevice.ProductTypeDisplayName}";
            await UpdateFilteredMyDevicesAsync();
        }
        catch (Exception ex)
        {
            LastConnectionError = $"绑定当前设备失败: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ConnectRemoteDeviceAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedMyDeviceId))
        {
            LastConnectionError = "请先选择一个已绑定设备";
            return;
        }

        var relay = CloudDeviceRelayClient.Instance;
        var result = await relay.ConnectDeviceAsync(SelectedMyDeviceId);
        if (result.IsSuccess)
        {
            CurrentGatewaySession = result.Value;
            IsGatewayConnected = true;
            IsRemoteMode = true;
            LastConnectionError = $"远程设备已连接: {CurrentGatewaySession.BoundDeviceId}";
            AppendLog($"远程设备 {CurrentGatewaySession.BoundDeviceId} 已在线，可以发送指令。");
        }
        else
        {
            LastConnectionError = $"远程设备连接失败: {result.ErrorMessage}";
            IsRemoteMode = false;
            IsGatewayConnected = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectRemoteDeviceAsync()
    {
        var relay = CloudDeviceRelayClient.Instance;
        if (CurrentGatewaySession is not null)
        {
            await relay.DisconnectDeviceAsync(CurrentGatewaySession.BoundDeviceId);
            CurrentGatewaySession = null;
        }

        IsGatewayConnected = false;
        IsRemoteMode = false;
        LastConnectionError = "已断开远程设备连接";
    }

    [RelayCommand]
    private async Task ToggleRemoteGatewayAsync()
    {
        if (!Device.IsConnected)
        {
            LastConnectionError = "请先连接本地设备后再开启远程代理";
            return;
        }

        await ConnectGatewayAsync();
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        if (IsMeasuring)
        {
            return;
        }

        if (Device.IsConnected)
        {
            return;
        }

        if (_serial.IsOpen)
        {
            try
            {
                _serial.StopDataReceiving();
                _serial.Close();
            }
            catch
            {
                // Ignore close failures when the port is already disconnected.
            }
        }

        var port = (SelectedPort ?? DefaultPort()).Trim();
        if (string.IsNullOrWhiteSpace(port))
        {
            LastConnectionError = Localize("ConnectErrorNoPort");
            AppendLog(LastConnectionError);
            SetLed("WARN", "Missing transport target");
            NotifyAll();
            return;
        }

        RetestCount = 0;
        IsRemoteMode = false;
        IsGatewayConnected = false;
        CurrentGatewaySession = null;

        AppendLog($"Connecting via {SelectedDeviceOption.DisplayName} ({port})...");

        try
        {
            await ConfigureColorimeterTransportAsync(
                SelectedTransportKind,
                port,
                "显示屏自动测量数据接收",
                1,
                0,
                BluetoothLePacketParserFactory.Create(光泽度Pro.Core.BLEModel.ConsultationProductType.Display));
            Device.Model = CurrentProductDefinition.DisplayNameEn;
            Device.SerialNumber = port;
            AlignLightingServiceConfiguration();
            AppendLog($"UART RX {port} @ {_currentDeviceBaud} started.");
            LastConnectionError = "";
            SetLed("OK", "UART RX ready");

            await _angleService.AutoDetectAnglesAsync();
            AppendLog($"Gloss25 angles ready: {string.Join(", ", _angleService.SupportedAngles)}");

            await _lightService.ActivateStandbyAsync();
            AppendLog("UART RX ready. Auto data receiving started.");
        }
        catch (Exception ex)
        {
            await StopColorimeterTransportAsync();
            Device.IsConnected = false;
            EvaluationReady = false;
            StandardReady = false;
            IsRemoteMode = false;
            IsGatewayConnected = false;
            CurrentGatewaySession = null;
            LastConnectionError = $"{Localize("ConnectErrorTransport")}: {ex.Message}";
            AppendLog($"Connection failed: {ex.Message}");
            SetLed("DANGER", Localize("ConnectErrorTransport"));
        }

        NotifyAll();
    }

    [RelayCommand]
    private void Disconnect()
    {
        _ = StopColorimeterTransportAsync()
            .ContinueWith(_ => _dispatcher.TryEnqueue(() =>
            {
                Device.IsConnected = false;
                EvaluationReady = false;
                StandardReady = false;
                ResetDeviceInfoEditBuffers();
                CommonDeviceInfoStatus = Localize("CommonDeviceInfoReadHint");
                AppendLog(Localize("DeviceDisconnected"));
                SetLed("MUTED");
                NotifyAll();
            }), TaskScheduler.Default);
    }

    private bool ApplyTransmittanceSupportedChannels(IReadOnlyCollection<string> channels)
    {
        var normalizedChannels = channels
            .Select(NormalizeTransmittanceChannel)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var channelsChanged = !_transmittanceSupportedChannels.SequenceEqual(
            normalizedChannels,
            StringComparer.OrdinalIgnoreCase);
        var primaryChanged = channelsChanged ||
            !string.Equals(_transmittancePrimaryChannel, TransmittancePrimaryChannel, StringComparison.OrdinalIgnoreCase);
        var currentChanged = channelsChanged ||
            !string.Equals(_transmittanceCurrentChannel, TransmittanceCurrentChannel, StringComparison.OrdinalIgnoreCase);

        _transmittanceSupportedChannels = normalizedChannels;
        _transmittancePrimaryChannel = _transmittanceSupportedChannels.FirstOrDefault(TransmittanceChannels.Cie) ??
            _transmittanceSupportedChannels.FirstOrDefault() ??
            TransmittanceChannels.Cie;

        if (currentChanged)
        {
            _transmittanceCurrentChannel = _transmittanceSupportedChannels.FirstOrDefault(TransmittanceChannels.Cie) ??
                _transmittancePrimaryChannel;
        }

        return channelsChanged || primaryChanged || currentChanged;
    }

    private double CalculateTransmittanceDifference(double measurement, double target)
    {
        if (!IsTransmittanceFocused || target <= 0 || !double.IsFinite(target))
        {
            return 0;
        }

        return Math.Round(measurement - target, 2);
    }

    public void Receive(TransmittanceDataMessage message)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!message.Status.Equals("Ok", StringComparison.OrdinalIgnoreCase) &&
                !message.Status.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                _transmittanceStatus = message.Status;
                LastConnectionError = TransmittanceStatusText;
                NotifyTransmittanceProperties();
                FinishMeasureCommand();
                return;
            }

            if (message.SupportedChannels.Count > 0)
            {
                ApplyTransmittanceSupportedChannels(message.SupportedChannels);
            }

            _transmittanceCurrentValue = message.Transmittance;
            _transmittanceRawValue = message.RawTransmittance;
            _transmittanceCurrentChannel = NormalizeTransmittanceChannel(message.Channel);
            _transmittanceStatus = "ok";
            UseMeasuredAngles(new[] { 60 });
            LatestMeasurement = CreateMeasurement(message.Timestamp, 0, message.Transmittance, 0);
            LatestMeasurement.Angle20 = message.RawTransmittance;
            LatestMeasurement.Angle85 = CalculateTransmittanceDifference(message.Transmittance, _pendingCaptureTarget);
            LatestMeasurement.Channel = _transmittanceCurrentChannel;
            CommitMeasurement(LatestMeasurement, _pendingCaptureTarget);
            NotifyTransmittanceProperties();
            FinishMeasureCommand();
        });
    }

    public void Receive(GlossDataMessage message)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (TryApplyReflectanceOpacityCapture(message))
            {
                FinishMeasureCommand();
                return;
            }

            if (message.AngleDegrees is { } incomingAngle)
            {
                ApplyV3AngleMeasurement(message, incomingAngle);
            }
            else
            {
                FlushPendingV3Measurement();
                if (message.AvailableAngles.Count > 0)
                {
                    UseMeasuredAngles(message.AvailableAngles);
                }
                else
                {
                    UseDeviceCapabilityAngles();
                }

                LatestMeasurement = CreateMeasurement(message.Timestamp, message.Gloss20, message.Gloss60, message.Gloss85);
                if (ActiveProductKind == ProductKind.Reflectance)
                {
                    _reflectanceCurrentValue = LatestMeasurement.Angle60;
                    NotifyReflectanceOpacityProperties();
                }

                CommitMeasurement(LatestMeasurement, _pendingCaptureTarget);
                FinishMeasureCommand();
            }
        });
    }

    public void Receive(TransmittanceDeviceInfoMessage message)
    {
        _dispatcher.TryEnqueue(() =>
        {
            ApplyTransmittanceSupportedChannels(message.SupportedChannels);
            Device.Model = string.IsNullOrWhiteSpace(message.ModelName)
                ? GetProductDisplayName(ProductKind.Transmittance)
                : message.ModelName;
            if (!string.IsNullOrWhiteSpace(message.SerialNumber))
            {
                Device.SerialNumber = message.SerialNumber;
            }

            Device.BatteryLevel = Math.Clamp(message.BatteryPercent, 0, 100);
            RefreshCommonDeviceInfo();
        });
    }

    private static readonly (string Label, int Value)[] ColorimeterIlluminantDefinitions =
    [
        ("A", 0), ("B", 1), ("C", 2),
        ("D50", 3), ("D55", 4), ("D65", 5), ("D75", 6),
        ("F1", 7), ("F2", 8), ("F3", 9), ("F4", 10), ("F5", 11), ("F6", 12),
        ("F7", 13), ("F8", 14), ("F9", 15), ("F10", 16), ("F11", 17), ("F12", 18),
        ("CWF", 19), ("U30", 20), ("U35", 21), ("DLF", 22), ("NBF", 23), ("TL83", 24)
    ];

    private static readonly (string Label, int Value)[] ColorimeterObserverDefinitions =
    [
        ("2°", 0),
        ("10°", 1)
    ];

    private static readonly (string Label, int Value)[] ColorimeterColorSpaceDefinitions =
    [
        ("CIE-Lab", 0), ("CIE-Lch", 1), ("Hunter-Lab", 2), ("Luv", 3), ("XYZ", 4), ("Yxy", 5),
        ("RGB", 6), ("Munsell", 7), ("CMYK", 8), ("Yellowness", 9), ("Blackness", 10),
        ("Whiteness ASTM", 11), ("Whiteness CIE", 12), ("Whiteness GANZ", 13), ("Whiteness Hunter", 14), ("Whiteness Taube", 15),
        ("Whiteness Berger", 16), ("Whiteness R457", 17), ("Whiteness GB/T17644", 18), ("ITA°", 19),
        ("HSB", 20), ("HSL", 21), ("LRV", 22), ("Opacity", 23), ("Tinting Strength", 24),
        ("Color Fastness", 25), ("Metamerism", 26)
    ];

    private static readonly (string Label, int Value)[] ColorimeterFormulaDefinitions =
    [
        ("dE*ab", 0), ("dE*cmc", 1), ("dE*00", 2), ("dE*94", 3)
    ];

    private static readonly (string Label, int Value)[] ColorimeterLanguageDefinitions =
    [
        ("Chinese", 0), ("English", 1)
    ];

    private static readonly Dictionary<string, (bool Has20, bool Has60, bool Has85)> DeviceModelDatabase = new()
    {
        { "GL-2060", (true, true, true) },
        { "GL-2060A", (true, true, true) },
        { "GL-2060B", (true, true, true) },
        { "GL-60", (false, true, false) },
        { "GL-60A", (false, true, false) },
        { "GL-20", (true, false, false) },
        { "GL-85", (false, false, true) },
        { "GLOSS-1", (true, true, true) },
        { "GLOSS-PRO", (true, true, true) },
        { "SMN20", (true, false, false) },
        { "SMN60", (false, true, false) },
        { "SMN85", (false, false, true) },
        { "SMN20/60", (true, true, false) },
        { "SMN20/85", (true, false, true) },
        { "SMN60/85", (false, true, true) },
        { "SMN20/60/85", (true, true, true) },
        { "SMN_R", (false, true, false) },
        { "SMN-PRO", (true, true, true) }
    };

    private sealed record UsbPortSearchResult(string PortName, ProductProbeResult ProbeResult);
}
