// 重复成员：MainViewModel.13.cs（现名 MainViewModel.OptionsAndDeviceFrames.cs）原第 132-399 行，另一代码库的副本，与保留的成员同名；项目不编译此文件（见 README）。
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

public partial class MainViewModel
{
    /// <summary>
    /// Normalizes the requested channel and checks that form against the list built by
    /// ApplyTransmittanceSupportedChannels. A channel outside that list only raises a warning LED
    /// and leaves the current channel as it was. Selection and property notifications happen in any
    /// state, but the log line is written only while a local device is connected and no measurement
    /// is running.
    /// </summary>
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

    /// <summary>
    /// First and Previous share CanGoPreviousHistoryPage, and Next and Last share
    /// CanGoNextHistoryPage, so each pair is enabled or disabled together. Every move hands its
    /// target index to SetHistoryPageIndex.
    /// </summary>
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
        // Page indexes start at zero, so with HistoryPageCount 5 this jumps to index 4.
        SetHistoryPageIndex(HistoryPageCount - 1);
    }

    [RelayCommand]
    private async Task LoadMyDevicesAsync()
    {
        await UpdateFilteredMyDevicesAsync();
    }

    /// <summary>
    /// Needs a connected device with a non-blank serial number and a stored login session. Each
    /// failure is reported through LastConnectionError rather than an exception, and so is the
    /// success message. After a successful bind the device list is reloaded so the new binding
    /// appears.
    /// </summary>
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

    /// <summary>
    /// SelectedMyDeviceId is sent to the shared relay client. Success stores the returned session
    /// and turns both the gateway and remote flags on. Failure turns both flags off and shows the
    /// relay's error message.
    /// </summary>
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
        // The relay is told to disconnect only when a session is held, but the flags and status
        // text are reset even when no session exists.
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
        // A remote gateway is only started on top of a live local connection; otherwise the method
        // stops at the error message.
        if (!Device.IsConnected)
        {
            LastConnectionError = "请先连接本地设备后再开启远程代理";
            return;
        }

        await ConnectGatewayAsync();
    }

    /// <summary>
    /// Does nothing while a measurement runs or a device is already connected. Otherwise it first
    /// closes any port still open and picks a port. It then clears remote state, configures the
    /// transport, fills in device details, detects angles and puts the light into standby, in that
    /// order. Any exception in that chain tears the transport down and resets readiness and remote
    /// state. NotifyAll runs after both success and failure, but not after the two early returns.
    /// </summary>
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

        // Reconfiguring starts from a closed port, so a port still open from before is stopped and
        // closed first.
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

        // SelectedPort takes priority over DefaultPort(). After trimming, a port made only of
        // spaces falls into the blank-port error below.
        var port = (SelectedPort ?? DefaultPort()).Trim();
        if (string.IsNullOrWhiteSpace(port))
        {
            LastConnectionError = Localize("ConnectErrorNoPort");
            AppendLog(LastConnectionError);
            SetLed("WARN", "Missing transport target");
            NotifyAll();
            return;
        }

        // Remote mode is switched off before the local attempt, so a successful local connection
        // never keeps an old gateway session.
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
            // The port name is stored as the serial number. After this, BindCurrentDeviceAsync
            // sees a non-blank serial and can proceed.
            Device.SerialNumber = port;
            AlignLightingServiceConfiguration();
            AppendLog($"UART RX {port} @ {_currentDeviceBaud} started.");
            LastConnectionError = "";
            SetLed("OK", "UART RX ready");

            // Angle detection and standby run after the LED already shows ready. If either one
            // throws, the catch below still undoes the whole connection.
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

    /// <summary>
    /// The stop runs without being awaited. ContinueWith without options fires whether the stop
    /// completed, faulted or was cancelled. Because the continuation runs on the thread pool, the
    /// UI state is reset through the dispatcher queue.
    /// </summary>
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

    /// <summary>
    /// Normalizes the incoming channels and drops duplicates regardless of case, keeping the first
    /// of each, then compares the result with the stored list in order, so [A, B] against [B, A]
    /// counts as a change. The primary channel becomes TransmittanceChannels.Cie when present,
    /// otherwise the first channel, and Cie itself for an empty list. The current channel is reset
    /// the same way only when the list changed or its field differs from the property. Those
    /// comparisons run before the fields are overwritten.
    /// </summary>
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
        _transmittancePrimaryChannel = _transmittanceSupportedChannels.FirstOrDefault(channel => string.Equals(channel, TransmittanceChannels.Cie, StringComparison.OrdinalIgnoreCase)) ??
            _transmittanceSupportedChannels.FirstOrDefault() ??
            TransmittanceChannels.Cie;

        if (currentChanged)
        {
            _transmittanceCurrentChannel = _transmittanceSupportedChannels.FirstOrDefault(channel => string.Equals(channel, TransmittanceChannels.Cie, StringComparison.OrdinalIgnoreCase)) ??
                _transmittancePrimaryChannel;
        }

        return channelsChanged || primaryChanged || currentChanged;
    }

    /// <summary>
    /// Returns 0 when transmittance is not in focus or the target is zero, negative, NaN or
    /// infinite. Otherwise it returns the signed difference rounded to two places: measurement
    /// 88.456 against target 90 gives -1.54.
    /// </summary>
    private double CalculateTransmittanceDifference(double measurement, double target)
    {
        if (!IsTransmittanceFocused || target <= 0 || !double.IsFinite(target))
        {
            return 0;
        }

        return Math.Round(measurement - target, 2);
    }
}
