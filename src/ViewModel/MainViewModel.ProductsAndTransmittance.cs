/*
 * Supplies the main view model's bindable state for the connection hint, the project list, product
 * selection and per-product workspace visibility, plus the transmittance and colorimeter panels.
 * Transmittance state lives in private fields (selected channel key, supported channel set,
 * current and raw value, device status) and is read only through computed properties. Because of
 * that, any change to those fields must be followed by OnTransmittanceChannelStateChanged or
 * NotifyTransmittanceProperties so bindings re-read them. Channel strings pass through
 * NormalizeTransmittanceChannel everywhere, so comparisons always see "visible", "infrared" or
 * "ultraviolet". Colorimeter properties store the field, raise PropertyChanged, then refresh the
 * matching child view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Protocols;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Model;
using 光泽度Pro.ViewModel.Common;
using 光泽度Pro.Core.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace 光泽度Pro.ViewModel
{
    public partial class MainViewModel : ObservableObject, IDisposable,
        IRecipient<GlossDataMessage>,
        IRecipient<TransmittanceDataMessage>,
        IRecipient<TransmittanceDeviceInfoMessage>,
        IRecipient<DeviceIdentifiedMessage>
    {
        /// <summary>
        /// Computed on every read with no backing field, in fixed priority: connecting, scanning,
        /// connected, pending search status, no ports, then the idle prompt. DeviceSearchStatus
        /// overrides the built-in text while connecting, while scanning and when idle, but never
        /// while connected. For example, with IsConnecting true, an empty DeviceSearchStatus and a
        /// Wifi port selected, the result is "Opening WiFi link".
        /// </summary>
        public string ConnectionHintText
        {
            get
            {
                if (IsConnecting)
                {
                    if (!string.IsNullOrWhiteSpace(DeviceSearchStatus))
                    {
                        return DeviceSearchStatus;
                    }

                    // A null SelectedPort, or any kind other than BluetoothLe or Wifi, falls
                    // through to the USB text.
                    return SelectedPort?.Kind switch
                    {
                        DeviceTransportKind.BluetoothLe => GetLocalizedString("正在建立蓝牙通信", "Opening Bluetooth link"),
                        DeviceTransportKind.Wifi => GetLocalizedString("正在建立 WiFi 通信", "Opening WiFi link"),
                        _ => GetLocalizedString("正在建立 USB 通信", "Opening USB link")
                    };
                }

                if (IsScanningDevices)
                {
                    if (!string.IsNullOrWhiteSpace(DeviceSearchStatus))
                    {
                        return DeviceSearchStatus;
                    }

                    return GetLocalizedString("正在搜索可用设备", "Searching for devices");
                }

                if (IsConnected)
                {
                    // Once connected, the text follows the coordinator's TransportKind rather than
                    // SelectedPort, so it describes the link actually in use.
                    return _deviceConnectionCoordinator.TransportKind switch
                    {
                        DeviceTransportKind.BluetoothLe => GetLocalizedString("蓝牙通信正常", "Bluetooth link active"),
                        DeviceTransportKind.Wifi => GetLocalizedString("WiFi 通信正常", "WiFi link active"),
                        _ => GetLocalizedString("USB 通信正常", "USB link active")
                    };
                }

                if (!string.IsNullOrWhiteSpace(DeviceSearchStatus))
                {
                    return DeviceSearchStatus;
                }

                if (!HasAvailablePorts)
                {
                    return GetLocalizedString("未发现设备，请接入后搜索", "No device found, plug in and search");
                }

                return GetLocalizedString("选择设备后开始连接", "Select an instrument to connect");
            }
        }

        public ObservableCollection<ProjectItem> Projects
        {
            get => _projects;
            set
            {
                // Assigning the same instance returns early; otherwise it would be detached and
                // reattached for nothing.
                if (ReferenceEquals(_projects, value)) return;
                // The old collection is detached before the field is replaced and the new one is
                // attached after, so hooks stay on exactly one collection.
                DetachProjectCollection(_projects);
                _projects = value;
                AttachProjectCollection(_projects);
                OnPropertyChanged(nameof(Projects));
                // ActiveProject is derived from Projects, so it must be re-notified whenever the
                // collection is swapped.
                OnPropertyChanged(nameof(ActiveProject));
            }
        }

        /// <summary>
        /// Prefers the first project flagged IsActive, falls back to the first project, and yields
        /// null only when the list is empty.
        /// </summary>
        public ProjectItem? ActiveProject => Projects.FirstOrDefault(p => p.IsActive) ?? Projects.FirstOrDefault();
        public ProductKind ActiveProductKind
        {
            get => _activeProductKind;
            // Assignments go through SetActiveProduct with true rather than writing
            // _activeProductKind directly.
            private set => SetActiveProduct(value, true);
        }

        public ObservableCollection<ProductSelectionOption> AvailableProducts
        {
            get => _availableProducts;
            private set
            {
                _availableProducts = value;
                OnPropertyChanged(nameof(AvailableProducts));
            }
        }

        public ProductSelectionOption? SelectedProductOption
        {
            get => _selectedProductOption;
            set
            {
                // A null assignment, such as a list clearing its selection, leaves the active
                // product unchanged.
                if (value is null)
                {
                    return;
                }

                // The backing field is not written here; SetActiveProduct is the single path for
                // changing product.
                SetActiveProduct(value.Kind, true);
            }
        }

        public string CurrentProductDisplayName => GetProductDisplayName(ActiveProductKind);
        public string CurrentProductShortName => GetProductShortName(ActiveProductKind);
        /// <summary>
        /// Product identity is shown only after connecting; before that the placeholder texts are
        /// used.
        /// </summary>
        public string ProductIdentityDisplayText => IsConnected
            ? CurrentProductDisplayName
            : GetLocalizedString("待识别", "Unidentified");
        public string ProductIdentityHintText => IsConnected
            ? CurrentProductShortName
            : GetLocalizedString("连接后自动识别", "Auto after connect");
        /// <summary>
        /// ActiveProductKind holds one value, so at most one product workspace is visible, and only
        /// while connected; the common startup view shows exactly when disconnected.
        /// </summary>
        public Visibility CommonStartupVisibility => IsConnected ? Visibility.Collapsed : Visibility.Visible;
        public Visibility GlossWorkspaceVisibility => IsConnected && ActiveProductKind == ProductKind.Gloss
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility ColorimeterWorkspaceVisibility => IsConnected && ActiveProductKind == ProductKind.Colorimeter
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility ReflectanceWorkspaceVisibility => IsConnected && ActiveProductKind == ProductKind.Reflectance
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility TransmittanceWorkspaceVisibility => IsConnected && ActiveProductKind == ProductKind.Transmittance
            ? Visibility.Visible
            : Visibility.Collapsed;

        public ColorimeterOperationsViewModel ColorimeterOperations { get; }

        /// <summary>
        /// These forward to CommonQcWorkspace and are read again on each access.
        /// </summary>
        public DeviceInfoViewModel CommonDeviceInfo => CommonQcWorkspace.DeviceInfo;
        public MeasurementHistoryViewModel CommonMeasurementHistory => CommonQcWorkspace.MeasurementHistory;
        public StandardSamplesViewModel CommonStandardSamples => CommonQcWorkspace.StandardSamples;

        // ==================== 透光率属性 ====================
        public TransmittanceChannelOption SelectedTransmittanceChannel
        {
            // Matches the stored key case-insensitively and falls back to the first entry of
            // TransmittanceChannels when no key matches.
            get => TransmittanceChannels.FirstOrDefault(item => item.Key.Equals(_selectedTransmittanceChannelKey, StringComparison.OrdinalIgnoreCase))
                   ?? TransmittanceChannels.FirstOrDefault();
            set
            {
                // A null option maps to "visible". An unchanged key returns before any
                // notification; unlike SelectTransmittanceChannel, this setter checks neither
                // support nor an in-flight command.
                var key = value?.Key ?? "visible";
                if (_selectedTransmittanceChannelKey.Equals(key, StringComparison.OrdinalIgnoreCase)) return;
                _selectedTransmittanceChannelKey = key;
                OnTransmittanceChannelStateChanged();
            }
        }
        /// <summary>
        /// "0.0" rounds to one decimal, for example 87.46 shows "87.5", and the raw text adds " %";
        /// a missing value shows "--".
        /// </summary>
        public string TransmittanceCurrentValueText => _transmittanceCurrentValue.HasValue ? _transmittanceCurrentValue.Value.ToString("0.0") : "--";
        public string TransmittanceRawValueText => _transmittanceRawValue.HasValue ? $"{_transmittanceRawValue.Value:0.0} %" : "--";
        /// <summary>
        /// Reads 0 when nothing has been measured, so bindings should use HasTransmittanceValue to
        /// tell a real 0 apart.
        /// </summary>
        public double TransmittanceCurrentValue => _transmittanceCurrentValue ?? 0;
        public bool HasTransmittanceValue => _transmittanceCurrentValue.HasValue;
        public string TransmittanceCurrentChannelName => GetTransmittanceChannelName(_transmittanceCurrentChannel);
        public string SelectedTransmittanceChannelName => GetTransmittanceChannelName(_selectedTransmittanceChannelKey);
        public string SelectedTransmittanceChannelColor => GetTransmittanceChannelColor(_selectedTransmittanceChannelKey);
        public string TransmittanceStatusText => BuildTransmittanceStatusText();
        public string TransmittanceResultText => BuildTransmittanceResultText();
        /// <summary>
        /// The standard sample's Angle60 and Tolerance60 are reused as the transmittance standard
        /// value and tolerance.
        /// </summary>
        public string TransmittanceToleranceText => StandardMeasurement != null
            ? GetLocalizedString($"标准 {StandardMeasurement.Angle60:0.0}% / ±{StandardMeasurement.Tolerance60:0.0}", $"Std {StandardMeasurement.Angle60:0.0}% / ±{StandardMeasurement.Tolerance60:0.0}")
            : GetLocalizedString("未设标准样", "No standard");
        public double TransmittanceStandardValue => StandardMeasurement?.Angle60 ?? 0;
        /// <summary>
        /// Without a standard, the tolerance falls back to the view model's own Tolerance60.
        /// </summary>
        public double TransmittanceToleranceValue => StandardMeasurement?.Tolerance60 ?? Tolerance60;
        public bool HasTransmittanceStandard => StandardMeasurement != null;
        public double TransmittanceDifferenceValue => GetTransmittanceDifferenceValue() ?? 0;
        public bool HasTransmittanceDifference => GetTransmittanceDifferenceValue().HasValue;
        public string TransmittanceDifferenceText
        {
            get
            {
                var value = GetTransmittanceDifferenceValue();
                // The three-section format forces a sign: 2.34 gives "+2.3 %", -1.0 gives "-1.0
                // %", 0 gives "0.0 %".
                return value.HasValue ? $"{value.Value:+0.0;-0.0;0.0} %" : "--";
            }
        }

        public string TransmittanceDifferenceHintText
        {
            get
            {
                if (StandardMeasurement is null)
                {
                    return GetLocalizedString("先测标准品后显示变化值", "Capture a standard first");
                }

                // A latest measurement of type "standard" is the baseline itself, so there is no
                // sample-minus-standard to show.
                return LatestMeasurement.Type == "standard"
                    ? GetLocalizedString("当前值作为标准基准", "Current value is the standard")
                    : GetLocalizedString("样品 - 标准品", "Sample - standard");
            }
        }

        public string TransmittanceDifferenceColor
        {
            get
            {
                // Grey when no difference exists; green when the absolute difference is within
                // tolerance, boundary included; red otherwise. A difference of -1.5 with tolerance
                // 2.0 is green.
                var value = GetTransmittanceDifferenceValue();
                if (!value.HasValue)
                {
                    return "#64748B";
                }

                return Math.Abs(value.Value) <= TransmittanceToleranceValue
                    ? "#047857"
                    : "#B91C1C";
            }
        }

        /// <summary>
        /// Button colours and enabled flags are computed per fixed channel key and re-raised by
        /// NotifyTransmittanceProperties.
        /// </summary>
        public string TransmittanceVisibleButtonBackground => GetTransmittanceChannelButtonBackground("visible");
        public string TransmittanceInfraredButtonBackground => GetTransmittanceChannelButtonBackground("infrared");
        public string TransmittanceUltravioletButtonBackground => GetTransmittanceChannelButtonBackground("ultraviolet");
        public string TransmittanceVisibleButtonForeground => GetTransmittanceChannelButtonForeground("visible");
        public string TransmittanceInfraredButtonForeground => GetTransmittanceChannelButtonForeground("infrared");
        public string TransmittanceUltravioletButtonForeground => GetTransmittanceChannelButtonForeground("ultraviolet");
        public bool IsTransmittanceVisibleEnabled => IsTransmittanceChannelSupported("visible");
        public bool IsTransmittanceInfraredEnabled => IsTransmittanceChannelSupported("infrared");
        public bool IsTransmittanceUltravioletEnabled => IsTransmittanceChannelSupported("ultraviolet");

        public string ReflectanceCurrentValueText => FormatReflectanceValue(_reflectanceCurrentValue ?? LatestMeasurement.Angle60);
        public string ReflectanceOpacityBlackText => FormatReflectanceValue(_reflectanceOpacityBlackValue);
        public string ReflectanceOpacityWhiteText => FormatReflectanceValue(_reflectanceOpacityWhiteValue);
        public string ReflectanceOpacityResultText => FormatReflectanceValue(_reflectanceOpacityResultValue);
        public bool ReflectanceCanSaveOpacity => _reflectanceOpacityResultValue.HasValue;
        public string ReflectanceOpacityStatusText => _reflectanceOpacityCaptureSlot switch
        {
            ReflectanceOpacityCaptureSlot.Black => GetLocalizedString("等待黑底反射率返回...", "Waiting for black backing..."),
            ReflectanceOpacityCaptureSlot.White => GetLocalizedString("等待白底反射率返回...", "Waiting for white backing..."),
            _ when _reflectanceOpacityResultValue.HasValue => GetLocalizedString("遮盖力已计算，可保存到历史记录", "Opacity calculated. Ready to save."),
            _ when _reflectanceOpacityBlackValue.HasValue || _reflectanceOpacityWhiteValue.HasValue => GetLocalizedString("继续完成另一底色采样", "Capture the remaining backing."),
            _ => GetLocalizedString("先测黑底，再测白底", "Capture black, then white.")
        };

        /// <summary>
        /// Generates SelectTransmittanceChannelCommand. The input is normalized, so "IR" and "红外"
        /// both select infrared, and unknown text selects visible.
        /// </summary>
        [RelayCommand]
        public void SelectTransmittanceChannel(string channel)
        {
            var key = NormalizeTransmittanceChannel(channel);
            // Unsupported channels and changes while a device command is in flight are ignored, so
            // the channel cannot switch under a running measurement.
            if (!IsTransmittanceChannelSupported(key) || _deviceCommandSession.IsInFlight)
            {
                return;
            }

            // There is no equality check, so choosing the current channel again still raises every
            // notification.
            _selectedTransmittanceChannelKey = key;
            OnTransmittanceChannelStateChanged();
        }

        /// <summary>
        /// Replaces the supported set with the device's list. Normalization maps unknown names to
        /// "visible" and Distinct removes repeats, so ["IR", "ir", "xyz"] becomes {infrared,
        /// visible}.
        /// </summary>
        private void ApplyTransmittanceSupportedChannels(IEnumerable<string> channels)
        {
            _transmittanceSupportedChannels.Clear();
            foreach (var channel in channels.Select(NormalizeTransmittanceChannel).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                _transmittanceSupportedChannels.Add(channel);
            }

            // An empty list still leaves "visible" supported, so the set is never empty after this
            // call.
            if (_transmittanceSupportedChannels.Count == 0)
            {
                _transmittanceSupportedChannels.Add("visible");
            }

            // If the current selection is no longer supported, the first supported channel in
            // TransmittanceChannels order is chosen, and "visible" is the final fallback.
            if (!IsTransmittanceChannelSupported(_selectedTransmittanceChannelKey))
            {
                _selectedTransmittanceChannelKey = TransmittanceChannels.FirstOrDefault(channel => IsTransmittanceChannelSupported(channel.Key))?.Key
                                                   ?? "visible";
            }

            // Notifications are raised even when neither the set nor the selection changed.
            OnTransmittanceChannelStateChanged();
        }

        /// <summary>
        /// Raises the selection properties first, then the full transmittance set, then
        /// re-evaluates the command's CanExecute.
        /// </summary>
        private void OnTransmittanceChannelStateChanged()
        {
            OnPropertyChanged(nameof(SelectedTransmittanceChannel));
            OnPropertyChanged(nameof(SelectedTransmittanceChannelName));
            OnPropertyChanged(nameof(SelectedTransmittanceChannelColor));
            NotifyTransmittanceProperties();
            SelectTransmittanceChannelCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// The transmittance properties have no setters, so this is the only thing that tells
        /// bindings they changed. A new computed transmittance property must be added here or the
        /// UI will not update it.
        /// </summary>
        private void NotifyTransmittanceProperties()
        {
            OnPropertyChanged(nameof(TransmittanceCurrentValueText));
            OnPropertyChanged(nameof(TransmittanceRawValueText));
            OnPropertyChanged(nameof(TransmittanceCurrentValue));
            OnPropertyChanged(nameof(HasTransmittanceValue));
            OnPropertyChanged(nameof(TransmittanceCurrentChannelName));
            OnPropertyChanged(nameof(TransmittanceStatusText));
            OnPropertyChanged(nameof(TransmittanceResultText));
            OnPropertyChanged(nameof(TransmittanceToleranceText));
            OnPropertyChanged(nameof(TransmittanceStandardValue));
            OnPropertyChanged(nameof(TransmittanceToleranceValue));
            OnPropertyChanged(nameof(HasTransmittanceStandard));
            OnPropertyChanged(nameof(TransmittanceDifferenceValue));
            OnPropertyChanged(nameof(HasTransmittanceDifference));
            OnPropertyChanged(nameof(TransmittanceDifferenceText));
            OnPropertyChanged(nameof(TransmittanceDifferenceHintText));
            OnPropertyChanged(nameof(TransmittanceDifferenceColor));
            OnPropertyChanged(nameof(TransmittanceVisibleButtonBackground));
            OnPropertyChanged(nameof(TransmittanceInfraredButtonBackground));
            OnPropertyChanged(nameof(TransmittanceUltravioletButtonBackground));
            OnPropertyChanged(nameof(TransmittanceVisibleButtonForeground));
            OnPropertyChanged(nameof(TransmittanceInfraredButtonForeground));
            OnPropertyChanged(nameof(TransmittanceUltravioletButtonForeground));
            OnPropertyChanged(nameof(IsTransmittanceVisibleEnabled));
            OnPropertyChanged(nameof(IsTransmittanceInfraredEnabled));
            OnPropertyChanged(nameof(IsTransmittanceUltravioletEnabled));
            // Child workspace view models are refreshed last, after every property above has been
            // raised.
            RefreshProductWorkspaceViewModels();
        }

        /// <summary>
        /// Checked in order: disconnected, measuring, device-reported problem, no value yet, then
        /// the last channel measured. Moving a check changes which message wins when several
        /// conditions hold.
        /// </summary>
        private string BuildTransmittanceStatusText()
        {
            if (!IsConnected)
            {
                return GetLocalizedString("设备未连接", "Device disconnected");
            }

            if (_deviceCommandSession.IsInFlight)
            {
                return GetLocalizedString("正在测量透光率...", "Measuring transmittance...");
            }

            // "ok" is compared case-insensitively and counts as no problem; a blank status is
            // treated the same way.
            if (!string.IsNullOrWhiteSpace(_transmittanceStatus) &&
                !_transmittanceStatus.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                // Known statuses match only in the exact PascalCase or snake_case shown; other
                // casings such as "BUSY" fall to the generic device-status text.
                return _transmittanceStatus switch
                {
                    "Busy" or "busy" => GetLocalizedString("设备忙，请稍候", "Device busy"),
                    "ChannelUnsupported" or "channel_unsupported" => GetLocalizedString("当前通道不支持", "Channel unsupported"),
                    "VerifyError" or "verify_error" => GetLocalizedString("校验失败，请重试", "Checksum failed"),
                    _ => GetLocalizedString($"设备状态：{_transmittanceStatus}", $"Device status: {_transmittanceStatus}")
                };
            }

            if (!_transmittanceCurrentValue.HasValue)
            {
                return GetLocalizedString("选择通道后测标准样或样品", "Select a channel, then measure standard or sample");
            }

            return GetLocalizedString($"最近一次：{TransmittanceCurrentChannelName}", $"Last: {TransmittanceCurrentChannelName}");
        }

        /// <summary>
        /// The result becomes STD for a standard reading, PASS or FAIL from
        /// LatestMeasurement.Status, and Pending otherwise.
        /// </summary>
        private string BuildTransmittanceResultText()
        {
            if (!_transmittanceCurrentValue.HasValue)
            {
                return GetLocalizedString("等待测量", "Pending");
            }

            if (LatestMeasurement.Type == "standard")
            {
                return GetLocalizedString("标准样", "STD");
            }

            return LatestMeasurement.Status switch
            {
                "pass" => GetLocalizedString("合格", "PASS"),
                "fail" => GetLocalizedString("不合格", "FAIL"),
                _ => StandardMeasurement != null ? GetLocalizedString("未判定", "Pending") : GetLocalizedString("未判定", "No standard")
            };
        }

        /// <summary>
        /// Null when nothing has been measured, no standard exists, or the latest reading is the
        /// standard. With a current value of 82.0 and a standard Angle60 of 80.5, the result is
        /// 1.5.
        /// </summary>
        private double? GetTransmittanceDifferenceValue()
        {
            if (!_transmittanceCurrentValue.HasValue || StandardMeasurement is null || LatestMeasurement.Type == "standard")
            {
                return null;
            }

            return _transmittanceCurrentValue.Value - StandardMeasurement.Angle60;
        }

        /// <summary>
        /// Works on an explicit reading and capture target instead of stored state, and returns 0
        /// rather than null for non-sample targets or when no standard exists.
        /// </summary>
        private double CalculateTransmittanceDifference(double transmittance, MeasurementCaptureTarget target)
        {
            if (target != MeasurementCaptureTarget.Sample || StandardMeasurement is null)
            {
                return 0;
            }

            return transmittance - StandardMeasurement.Angle60;
        }

        private bool IsTransmittanceChannelSupported(string channel)
        {
            // The lookup input is normalized first, so any unknown string is checked as "visible".
            return _transmittanceSupportedChannels.Contains(NormalizeTransmittanceChannel(channel));
        }

        private string GetTransmittanceChannelButtonBackground(string channel)
        {
            var key = NormalizeTransmittanceChannel(channel);
            // Unsupported channels get a disabled grey; the selected channel takes its accent
            // colour; the others stay white.
            if (!IsTransmittanceChannelSupported(key))
            {
                return "#E5E7EB";
            }

            return key.Equals(_selectedTransmittanceChannelKey, StringComparison.OrdinalIgnoreCase)
                ? GetTransmittanceChannelColor(key)
                : "#FFFFFF";
        }

        private string GetTransmittanceChannelButtonForeground(string channel)
        {
            var key = NormalizeTransmittanceChannel(channel);
            // Muted text for unsupported channels, white text on the coloured selected button, and
            // dark text otherwise.
            if (!IsTransmittanceChannelSupported(key))
            {
                return "#94A3B8";
            }

            return key.Equals(_selectedTransmittanceChannelKey, StringComparison.OrdinalIgnoreCase)
                ? "#FFFFFF"
                : "#0F172A";
        }

        private static string NormalizeTransmittanceChannel(string? channel)
        {
            // Trims and lowercases culture-invariantly; null, empty and unrecognized input all
            // become "visible".
            var key = (channel ?? "").Trim().ToLowerInvariant();
            return key switch
            {
                "ir" or "infrared" or "红外" => "infrared",
                "uv" or "ultraviolet" or "紫外" => "ultraviolet",
                _ => "visible"
            };
        }

        private static string GetTransmittanceChannelName(string? channel)
        {
            // Returns Chinese names only; they do not go through GetLocalizedString.
            return NormalizeTransmittanceChannel(channel) switch
            {
                "infrared" => "红外",
                "ultraviolet" => "紫外",
                _ => "可见光"
            };
        }

        private static string GetTransmittanceChannelColor(string? channel)
        {
            // Accent colour per channel, also used for the selected button background and
            // SelectedTransmittanceChannelColor.
            return NormalizeTransmittanceChannel(channel) switch
            {
                "infrared" => "#D94841",
                "ultraviolet" => "#7C5CFF",
                _ => "#22A06B"
            };
        }

        public string ColorimeterDeviceInfoSummary
        {
            get => _colorimeterDeviceInfoSummary;
            // No equality check, so every assignment raises a change and refreshes the device view
            // model.
            private set
            {
                _colorimeterDeviceInfoSummary = value;
                OnPropertyChanged(nameof(ColorimeterDeviceInfoSummary));
                RefreshColorimeterDeviceViewModel();
            }
        }

        public string ColorimeterLastFrameSummary
        {
            get => _colorimeterLastFrameSummary;
            private set
            {
                _colorimeterLastFrameSummary = value;
                OnPropertyChanged(nameof(ColorimeterLastFrameSummary));
                RefreshColorimeterDeviceViewModel();
            }
        }

        /// <summary>
        /// X, Y and Z raise only their own change and refresh no child view model.
        /// </summary>
        public double ColorimeterX
        {
            get => _colorimeterX;
            private set
            {
                _colorimeterX = value;
                OnPropertyChanged(nameof(ColorimeterX));
            }
        }

        public double ColorimeterY
        {
            get => _colorimeterY;
            private set
            {
                _colorimeterY = value;
                OnPropertyChanged(nameof(ColorimeterY));
            }
        }

        public double ColorimeterZ
        {
            get => _colorimeterZ;
            private set
            {
                _colorimeterZ = value;
                OnPropertyChanged(nameof(ColorimeterZ));
            }
        }

        public string ColorimeterSpectrumSummary
        {
            get => _colorimeterSpectrumSummary;
            // Every spectrum input (summary, bars, standard and sample values, visibility flags)
            // ends by refreshing the spectrum view model.
            private set
            {
                _colorimeterSpectrumSummary = value;
                OnPropertyChanged(nameof(ColorimeterSpectrumSummary));
                RefreshColorimeterSpectrumViewModel();
            }
        }

        public ObservableCollection<ColorimeterSpectrumBarItem> ColorimeterSpectrumBars
        {
            get => _colorimeterSpectrumBars;
            private set
            {
                _colorimeterSpectrumBars = value;
                OnPropertyChanged(nameof(ColorimeterSpectrumBars));
                // HasColorimeterSpectrumBars is derived from the assigned collection's count, so
                // it is re-raised with each replacement.
                OnPropertyChanged(nameof(HasColorimeterSpectrumBars));
                RefreshColorimeterSpectrumViewModel();
            }
        }

        public bool HasColorimeterSpectrumBars => ColorimeterSpectrumBars.Count > 0;

        public ObservableCollection<double> ColorimeterStandardSpectrumValues
        {
            get => _colorimeterStandardSpectrumValues;
            private set
            {
                _colorimeterStandardSpectrumValues = value;
                OnPropertyChanged(nameof(ColorimeterStandardSpectrumValues));
                RefreshColorimeterSpectrumViewModel();
            }
        }

        public ObservableCollection<double> ColorimeterSampleSpectrumValues
        {
            get => _colorimeterSampleSpectrumValues;
            private set
            {
                _colorimeterSampleSpectrumValues = value;
                OnPropertyChanged(nameof(ColorimeterSampleSpectrumValues));
                RefreshColorimeterSpectrumViewModel();
            }
        }

        public bool IsColorimeterStandardSpectrumVisible
        {
            get => _isColorimeterStandardSpectrumVisible;
            set
            {
                // The visibility toggles return early on an unchanged value, so the spectrum view
                // model is refreshed only on a real change.
                if (_isColorimeterStandardSpectrumVisible == value)
                {
                    return;
                }

                _isColorimeterStandardSpectrumVisible = value;
                OnPropertyChanged(nameof(IsColorimeterStandardSpectrumVisible));
                RefreshColorimeterSpectrumViewModel();
            }
        }

        public bool IsColorimeterSampleSpectrumVisible
        {
            get => _isColorimeterSampleSpectrumVisible;
            set
            {
                if (_isColorimeterSampleSpectrumVisible == value)
                {
                    return;
                }

                _isColorimeterSampleSpectrumVisible = value;
                OnPropertyChanged(nameof(IsColorimeterSampleSpectrumVisible));
                RefreshColorimeterSpectrumViewModel();
            }
        }

        public ObservableCollection<ColorimeterEventLogItem> ColorimeterEventLogs
        {
            get => _colorimeterEventLogs;
            // Replacing the log collection also re-raises HasColorimeterEventLogs and refreshes
            // the device view model.
            private set
            {
                _colorimeterEventLogs = value;
                OnPropertyChanged(nameof(ColorimeterEventLogs));
                OnPropertyChanged(nameof(HasColorimeterEventLogs));
                RefreshColorimeterDeviceViewModel();
            }
        }

        public bool HasColorimeterEventLogs => ColorimeterEventLogs.Count > 0;

        public ObservableCollection<ColorimeterMeasurementItem> ColorimeterMeasurements
        {
            get => _colorimeterMeasurements;
            private set
            {
                // Same detach-then-attach swap as Projects but without a reference check, so
                // assigning the same instance detaches and reattaches it.
                DetachColorimeterMeasurementCollection(_colorimeterMeasurements);
                _colorimeterMeasurements = value;
                AttachColorimeterMeasurementCollection(_colorimeterMeasurements);
                OnPropertyChanged(nameof(ColorimeterMeasurements));
                OnPropertyChanged(nameof(HasColorimeterMeasurements));
                // The history and standard-sample view models both depend on this collection and
                // are refreshed after the swap.
                RefreshColorimeterHistoryViewModel();
                RefreshColorimeterStandardSamplesViewModel();
            }
        }

        public ColorimeterMeasurementItem? LatestColorimeterMeasurement
        {
            get => _latestColorimeterMeasurement;
            private set
            {
                _latestColorimeterMeasurement = value;
                OnPropertyChanged(nameof(LatestColorimeterMeasurement));
            }
        }

        public ColorimeterMeasurementItem? ColorimeterStandardMeasurement
        {
            get => _colorimeterStandardMeasurement;
            private set
            {
                // Changing the standard refreshes the standard-samples view model but not the
                // history view model.
                _colorimeterStandardMeasurement = value;
                OnPropertyChanged(nameof(ColorimeterStandardMeasurement));
                RefreshColorimeterStandardSamplesViewModel();
            }
        }

        public bool HasColorimeterMeasurements => ColorimeterMeasurements.Count > 0;

        /// <summary>
        /// The summaries come from the computed colour fields, not from the measurement items, and
        /// show placeholders while those fields are null.
        /// </summary>
        public string ColorimeterStandardSummary =>
            _colorimeterStandardColor is null ? GetLocalizedString("未采集标准样", "No standard measured") : FormatComputedColor(_colorimeterStandardColor);

        public string ColorimeterSampleSummary =>
            _colorimeterSampleColor is null ? GetLocalizedString("未采集样品", "No sample measured") : FormatComputedColor(_colorimeterSampleColor);

        /// <summary>
        /// Lab and LCh are printed with three decimals; without a sample, zeros are shown in the
        /// same layout.
        /// </summary>
        public string ColorimeterLabSummary =>
            _colorimeterSampleColor is null
                ? "L=0.000  a=0.000  b=0.000"
                : $"L={_colorimeterSampleColor.Lab.L:F3}  a={_colorimeterSampleColor.Lab.A:F3}  b={_colorimeterSampleColor.Lab.B:F3}";

        public string ColorimeterLchSummary =>
            _colorimeterSampleColor is null
                ? "L=0.000  C=0.000  h=0.000"
                : $"L={_colorimeterSampleColor.Lch.L:F3}  C={_colorimeterSampleColor.Lch.C:F3}  h={_colorimeterSampleColor.Lch.H:F3}";

        /// <summary>
        /// Both hex properties fall back to the same fixed hex string when no colour has been
        /// computed.
        /// </summary>
        public string ColorimeterHex => _colorimeterSampleColor?.Rgb.Hex ?? "#F8FAFC";

        public string ColorimeterStandardHex => _colorimeterStandardColor?.Rgb.Hex ?? "#F8FAFC";

        public Brush ColorimeterStandardColorBrush
        {
            get
            {
                try
                {
                    // A new brush is built on every read; ConvertFromString throws on a string it
                    // cannot parse.
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorimeterStandardHex));
                }
                catch
                {
                    // Any failure yields a transparent brush instead of propagating into the
                    // binding.
                    return new SolidColorBrush(Colors.Transparent);
                }
            }
        }
    }
}
