/*
 * Holds the connection, remote-gateway, angle-visibility and sign-in state of the main window's
 * view model, with one property per piece of state. Each setter stores its value and then raises
 * PropertyChanged for itself and for every computed property that reads it, so WPF bindings
 * re-read derived flags and texts such as CanConnect, ConnectionStatusText and the workspace
 * visibilities. None of the setters compares the old value with the new one, so assigning the same
 * value still raises every notification and runs every refresh. Angle visibility combines two
 * filters: what the current device profile can measure, and which angles were actually measured.
 * Most setters finish by calling RefreshCommonDeviceInfo, NotifyDeviceBindingStateChanged or
 * NotifyRemoteConnectionStateChanged, so shared panels also rebuild after each change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Core.Services;
using System;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Model;
using 光泽度Pro.Service;
using ColorConverter = System.Windows.Media.ColorConverter;
using PointCollection = System.Windows.Media.PointCollection;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using Path = System.IO.Path;

namespace 光泽度Pro.ViewModel;

/// <summary>
/// 光泽度Pro主视图模型 - MVVM架构的核心，处理所有业务逻辑
/// 职责: 设备连接、数据管理、历史记录、趋势图表、设置管理、工作区持久化
/// 继承: ObservableObject (CommunityToolkit.Mvvm)，实现 INotifyPropertyChanged
/// 消息: 实现 IRecipient<T> 接收来自测量设备的各类消息
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable,
    IRecipient<GlossDataMessage>,
    IRecipient<TransmittanceDataMessage>,
    IRecipient<TransmittanceDeviceInfoMessage>,
    IRecipient<DeviceIdentifiedMessage>
{
    /// <summary>
    /// The baud rate is fixed: SelectedBaudRate returns this constant and offers no way to pick
    /// another rate.
    /// </summary>
    private const int DefaultSerialBaudRate = 115200;
    private const int SearchDebounceMs = 300;   // 搜索节流延迟（ms）：防抖优化
    private const int UsbSearchProbeTimeoutMs = 800;
    private const int V3MeasurementMergeWindowMs = 3000;
    private const int V3AngleVisibilityDebounceMs = 750;
    private const int MeasureCommandTimeoutMs = 6000;
    private const string ColorimeterHistoryDefaultPresetKey = "overview";

    private readonly DeviceConnectionCoordinator _deviceConnectionCoordinator;
    private readonly DataService _dataService;
    private readonly IAuthService _authService;
    private readonly ISyncService _syncService;
    private readonly LanritiaCloudEndpointConfig _cloudEndpointConfig;
    private readonly DeviceBindingService _deviceBindingService;
    private readonly RemoteDeviceGatewayService _remoteGatewayService;
    private readonly RemoteDeviceClientService _remoteDeviceClientService;
    private readonly WorkspaceCoordinator _workspaceCoordinator;
    /// <summary>
    /// A WPF DispatcherTimer raises its Tick on the UI thread, so its handler can touch bound
    /// properties directly.
    /// </summary>
    private readonly DispatcherTimer _searchRefreshTimer;
    /// <summary>
    /// Set once cleanup has run, so that a second Dispose call returns early instead of releasing
    /// resources twice.
    /// </summary>
    private bool _disposed;  // 防止重复销毁
    private bool _isApplyingWorkspace;
    private bool _isAutoSaveEnabled;
    private MeasurementItem? _pendingV3Measurement;
    private System.Threading.CancellationTokenSource? _pendingV3VisibilityCts;
    /// <summary>
    /// This session object and the colorimeter command service are readonly and assigned once, so
    /// every command in the view model goes through the same instances.
    /// </summary>
    private readonly DeviceCommandSession _deviceCommandSession;
    private readonly ColorimeterCommandService _colorimeterCommandService;
    /// <summary>
    /// Starts as Sample, so a measurement arriving before any capture target is chosen counts as a
    /// sample reading rather than a standard.
    /// </summary>
    private MeasurementCaptureTarget _pendingCaptureTarget = MeasurementCaptureTarget.Sample;
    private bool _isTglBleWriteSequenceInFlight;
    private bool _isDisconnectingDevice;
    private DevicePortOption? _selectedPort;
    private bool _isConnected;
    private bool _isConnecting;
    private bool _isScanningDevices;
    private BoundDevice? _selectedRemoteDevice;
    private bool _isLoadingMyDevices;
    private bool _isBindingCurrentDevice;
    private bool _isRemoteGatewayConnected;
    private bool _isRemoteGatewayConnecting;
    private bool _isRemoteSessionConnected;
    private bool _isRemoteSessionConnecting;
    private bool _isExecutingRemoteGatewayCommand;
    private AuthStatus _authStatus;
    private UserSession? _currentUser;
    private DateTime? _lastSyncedAt;
    private ProductSelectionOption? _selectedProductOption;
    private double? _transmittanceCurrentValue;
    private double? _transmittanceRawValue;
    private ReflectanceOpacityCaptureSlot _reflectanceOpacityCaptureSlot;
    private double? _reflectanceCurrentValue;
    private double? _reflectanceOpacityBlackValue;
    private double? _reflectanceOpacityWhiteValue;
    private double? _reflectanceOpacityResultValue;
    private double _colorimeterX;
    private double _colorimeterY;
    private double _colorimeterZ;
    private ColorimeterComputedColor? _colorimeterStandardColor;
    private ColorimeterComputedColor? _colorimeterSampleColor;
    private ColorimeterColorDifference? _colorimeterDifference;
    private ColorimeterMeasurementItem? _pendingColorimeterRetestMeasurement;
    private int _colorimeterSecondObserverCode;
    private int _colorimeterLanguageCode;
    private ColorimeterMeasurementItem? _latestColorimeterMeasurement;
    private ColorimeterMeasurementItem? _colorimeterStandardMeasurement;
    private MeasurementItem? _standardMeasurement;
    private const int MaxParallelUsbSearchCount = 3;

    /// <summary>
    /// 当前界面语言，切换后刷新所有本地化文本并保存工作区
    /// </summary>
    public string CurrentLanguage
    {
        // The backing field has no default here; it is assigned wherever the workspace or the
        // settings set it.
        get => _currentLanguage;
        set
        {
            // There is no equality check, so setting the same language still rebuilds every
            // localized string and writes the workspace to disk again.
            _currentLanguage = value;
            OnPropertyChanged(nameof(CurrentLanguage));
            // Localized texts are refreshed before the workspace is saved, so the saved workspace
            // already records the new language.
            UpdateAllLocalizedProperties();
            AutoSaveWorkspace();
        }
    }

    /// <summary>
    /// These chart pass-throughs read _trendChart on every call; a binding only picks up new arrays
    /// or axis limits when PropertyChanged is raised for these names.
    /// </summary>
    public double[] TrendValues20 => _trendChart.Values20;

    public double[] TrendValues60 => _trendChart.Values60;

    public double[] TrendValues85 => _trendChart.Values85;

    public string[] Labels => _trendChart.Labels;

    public double ChartYAxisMinValue => _trendChart.YAxisMinValue;

    public double ChartYAxisMaxValue => _trendChart.YAxisMaxValue;

    /// <summary>
    /// The formatter delegate comes from the chart helper, so Y-axis labels follow its rounding
    /// rather than anything set here.
    /// </summary>
    public Func<double, string> ChartYLabelFormatter => _trendChart.YLabelFormatter;

    /// <summary>
    /// This is a plain auto-property with no change notification, so putting in a new DeviceInfo
    /// does not by itself update DeviceLastCalibrationText or the other bindings;
    /// Device_PropertyChanged only reacts to changes inside the instance it is attached to.
    /// </summary>
    public DeviceInfo Device { get; set; }

    /// <summary>
    /// default(DateTime) counts as never calibrated and shows the localized "Not calibrated" text;
    /// any other value is shown to the minute in 24-hour form, year first.
    /// </summary>
    public string DeviceLastCalibrationText => Device.LastCalibration != default(DateTime)
        ? Device.LastCalibration.ToString("yyyy-MM-dd HH:mm")
        : GetLocalizedString("未校准", "Not calibrated");

    /// <summary>
    /// 当前设备配置，切换时重新挂接属性变更通知并刷新角度可见性
    /// </summary>
    public DeviceProfile? CurrentDevice
    {
        get => _currentDevice;
        set
        {
            // The old profile is unsubscribed first; otherwise it would keep this view model alive
            // and keep firing angle refreshes after it has been replaced.
            if (_currentDevice != null)
            {
                _currentDevice.PropertyChanged -= OnCurrentDevicePropertyChanged;
            }

            // Null is allowed; the Is20/60/85Visible getters then treat every angle as supported.
            _currentDevice = value;
            if (_currentDevice != null)
            {
                _currentDevice.PropertyChanged += OnCurrentDevicePropertyChanged;
            }

            // All six angle properties are raised because the new profile can differ in any of its
            // three capability flags, and nothing here compares it with the old profile.
            OnPropertyChanged(nameof(CurrentDevice));
            OnPropertyChanged(nameof(Is20Visible));
            OnPropertyChanged(nameof(Is60Visible));
            OnPropertyChanged(nameof(Is85Visible));
            OnPropertyChanged(nameof(Visibility20));
            OnPropertyChanged(nameof(Visibility60));
            OnPropertyChanged(nameof(Visibility85));
            UpdateTrendChartVisibility();
            RefreshCommonDeviceInfo();
        }
    }

    /// <summary>
    /// Null profile falls back to true, and the result is then ANDed with the measured-angle
    /// filter. Example: a profile with only Has60Degree set and measured angles {20, 60} gives
    /// Is20Visible false (no capability), Is60Visible true, Is85Visible false.
    /// </summary>
    public bool Is20Visible => (CurrentDevice?.Has20Degree ?? true) && IsMeasurementAngleVisible(20);

    public bool Is60Visible => (CurrentDevice?.Has60Degree ?? true) && IsMeasurementAngleVisible(60);

    public bool Is85Visible => (CurrentDevice?.Has85Degree ?? true) && IsMeasurementAngleVisible(85);

    /// <summary>
    /// Collapsed, rather than Hidden, removes the element from the layout, so columns for hidden
    /// angles take no space.
    /// </summary>
    public Visibility Visibility20 => Is20Visible ? Visibility.Visible : Visibility.Collapsed;

    public Visibility Visibility60 => Is60Visible ? Visibility.Visible : Visibility.Collapsed;

    public Visibility Visibility85 => Is85Visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Property names are compared as plain strings, so renaming a HasXXDegree property on
    /// DeviceProfile would silently stop these updates; any other property name still reaches the
    /// chart and device-info refresh at the end.
    /// </summary>
    private void OnCurrentDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Has20Degree")
        {
            OnPropertyChanged(nameof(Is20Visible));
            OnPropertyChanged(nameof(Visibility20));
        }
        else if (e.PropertyName == "Has60Degree")
        {
            OnPropertyChanged(nameof(Is60Visible));
            OnPropertyChanged(nameof(Visibility60));
        }
        else if (e.PropertyName == "Has85Degree")
        {
            OnPropertyChanged(nameof(Is85Visible));
            OnPropertyChanged(nameof(Visibility85));
        }

        UpdateTrendChartVisibility();
        RefreshCommonDeviceInfo();
    }

    /// <summary>
    /// Handles changes inside Device: LastCalibration re-formats the calibration text, and Name,
    /// Model or SerialNumber refresh the binding state, since CreateCurrentDeviceBindingRequest is
    /// evaluated by CanBindCurrentDevice and CanToggleRemoteGateway. Every change, including
    /// unlisted ones, ends with RefreshCommonDeviceInfo.
    /// </summary>
    private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "LastCalibration")
        {
            OnPropertyChanged(nameof(DeviceLastCalibrationText));
        }

        if (e.PropertyName == "Name" || e.PropertyName == "Model" || e.PropertyName == "SerialNumber")
        {
            NotifyDeviceBindingStateChanged();
        }

        RefreshCommonDeviceInfo();
    }

    private void UpdateTrendChartVisibility()
    {
        // Visibility is pushed to the chart first, so UpdateChartData runs with the new per-angle
        // flags already in place.
        _trendChart.UpdateVisibility(Is20Visible, Is60Visible, Is85Visible);
        UpdateChartData();
    }

    private bool IsMeasurementAngleVisible(int angle)
    {
        // An empty filter means no filter: with no angles recorded, every angle passes. Example:
        // an empty set gives true for 85, while {60} gives false for 20 and 85.
        return _visibleMeasurementAngles.Count == 0 || _visibleMeasurementAngles.Contains(angle);
    }

    /// <summary>
    /// 按设备能力显示角度（清空实测角度过滤）
    /// </summary>
    private void UseDeviceCapabilityAngles()
    {
        // Clearing the filter returns to capability-only visibility, because
        // IsMeasurementAngleVisible treats an empty collection as "all".
        _visibleMeasurementAngles.Clear();
        NotifyAngleVisibilityChanged();
    }

    /// <summary>
    /// 只显示实际测得的角度（20°/60°/85°）
    /// </summary>
    private void UseMeasuredAngles(IEnumerable<int> angles)
    {
        // The old filter is cleared first, so angles seen in earlier measurements do not carry
        // over.
        _visibleMeasurementAngles.Clear();
        foreach (var angle in angles)
        {
            // Only 20, 60 and 85 are kept; any other value is dropped. If the input holds no valid
            // angle, for example {45}, the filter ends up empty and all angles become visible
            // again rather than none.
            if (angle is 20 or 60 or 85)
            {
                _visibleMeasurementAngles.Add(angle);
            }
        }

        NotifyAngleVisibilityChanged();
    }

    private void NotifyAngleVisibilityChanged()
    {
        // The same six notifications as in the CurrentDevice setter, since both capability and
        // filter feed the Is/Visibility getters.
        OnPropertyChanged(nameof(Is20Visible));
        OnPropertyChanged(nameof(Is60Visible));
        OnPropertyChanged(nameof(Is85Visible));
        OnPropertyChanged(nameof(Visibility20));
        OnPropertyChanged(nameof(Visibility60));
        OnPropertyChanged(nameof(Visibility85));
        UpdateTrendChartVisibility();
        // Latest-evaluation bindings are re-raised last, after the chart has been updated, so they
        // re-read with the new filter in place.
        NotifyLatestEvaluationProperties();
    }

    /// <summary>
    /// 可用设备端口列表
    /// </summary>
    public ObservableCollection<DevicePortOption> AvailablePorts
    {
        get => _availablePorts;
        set
        {
            // Only replacing the whole collection raises HasAvailablePorts and the status texts;
            // adding to or removing from the existing collection does not re-raise them, even
            // though HasAvailablePorts reads Count.
            _availablePorts = value;
            OnPropertyChanged(nameof(AvailablePorts));
            OnPropertyChanged(nameof(HasAvailablePorts));
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(ConnectionHintText));
            OnPropertyChanged(nameof(StartupStatusTitle));
            OnPropertyChanged(nameof(StartupStatusDetail));
            RefreshCommonDeviceInfo();
        }
    }

    /// <summary>
    /// Exposes the fixed constant so views can display the rate; there is no setter.
    /// </summary>
    public int SelectedBaudRate => DefaultSerialBaudRate;

    public DevicePortOption? SelectedPort
    {
        get => _selectedPort;
        set
        {
            // Setting null makes CanConnect false, because CanConnect requires a selected port.
            _selectedPort = value;
            OnPropertyChanged(nameof(SelectedPort));
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(ConnectionHintText));
            OnPropertyChanged(nameof(StartupStatusTitle));
            OnPropertyChanged(nameof(StartupStatusDetail));
            RefreshCommonDeviceInfo();
        }
    }

    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            // Connection state drives the broadest fan-out: buttons, all four workspace
            // visibilities, product identity texts and the startup status are all computed from
            // it.
            _isConnected = value;
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(ConnectionButtonText));
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(CanDisconnect));
            OnPropertyChanged(nameof(CanSearchDevices));
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(ConnectionHintText));
            OnPropertyChanged(nameof(CommonStartupVisibility));
            OnPropertyChanged(nameof(GlossWorkspaceVisibility));
            OnPropertyChanged(nameof(ColorimeterWorkspaceVisibility));
            OnPropertyChanged(nameof(ReflectanceWorkspaceVisibility));
            OnPropertyChanged(nameof(TransmittanceWorkspaceVisibility));
            OnPropertyChanged(nameof(ProductIdentityDisplayText));
            OnPropertyChanged(nameof(ProductIdentityHintText));
            OnPropertyChanged(nameof(StartupStatusTitle));
            OnPropertyChanged(nameof(StartupStatusDetail));
            // Binding and gateway availability are refreshed here because CanBindCurrentDevice and
            // CanToggleRemoteGateway both require IsConnected.
            NotifyDeviceBindingStateChanged();
            RefreshCommonDeviceInfo();
        }
    }

    public bool IsConnecting
    {
        get => _isConnecting;
        set
        {
            // ConnectionButtonText is not raised here, since it depends only on IsConnected.
            _isConnecting = value;
            OnPropertyChanged(nameof(IsConnecting));
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(CanDisconnect));
            OnPropertyChanged(nameof(CanSearchDevices));
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(ConnectionHintText));
            OnPropertyChanged(nameof(StartupStatusTitle));
            OnPropertyChanged(nameof(StartupStatusDetail));
            RefreshCommonDeviceInfo();
        }
    }

    public bool IsScanningDevices
    {
        get => _isScanningDevices;
        set
        {
            // Scanning blocks both connecting and a second search, because CanConnect and
            // CanSearchDevices check this flag.
            _isScanningDevices = value;
            OnPropertyChanged(nameof(IsScanningDevices));
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(CanSearchDevices));
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(ConnectionHintText));
            OnPropertyChanged(nameof(StartupStatusTitle));
            OnPropertyChanged(nameof(StartupStatusDetail));
            RefreshCommonDeviceInfo();
        }
    }

    public string DeviceSearchStatus
    {
        get => _deviceSearchStatus;
        private set
        {
            // Only writable from inside the class; search progress feeds the hint and startup
            // texts.
            _deviceSearchStatus = value;
            OnPropertyChanged(nameof(DeviceSearchStatus));
            OnPropertyChanged(nameof(ConnectionHintText));
            OnPropertyChanged(nameof(StartupStatusTitle));
            OnPropertyChanged(nameof(StartupStatusDetail));
            RefreshCommonDeviceInfo();
        }
    }

    public string? LastConnectionError
    {
        get => _lastConnectionError;
        private set
        {
            // Instead of raising a list of dependent properties, this hands off to
            // RefreshShellViewModel.
            _lastConnectionError = value;
            OnPropertyChanged(nameof(LastConnectionError));
            RefreshShellViewModel();
        }
    }

    #region 设备绑定云端同步

    public BoundDevice? SelectedRemoteDevice
    {
        get => _selectedRemoteDevice;
        set
        {
            // CanConnectRemoteDevice reads the selection's IsOnline and Role, so the binding state
            // is refreshed on every change of selection.
            _selectedRemoteDevice = value;
            OnPropertyChanged(nameof(SelectedRemoteDevice));
            NotifyDeviceBindingStateChanged();
        }
    }

    public bool IsLoadingMyDevices
    {
        get => _isLoadingMyDevices;
        private set
        {
            // While loading, CanLoadMyDevices is false and the refresh button shows its
            // "Refreshing" label.
            _isLoadingMyDevices = value;
            OnPropertyChanged(nameof(IsLoadingMyDevices));
            NotifyDeviceBindingStateChanged();
        }
    }

    public bool IsBindingCurrentDevice
    {
        get => _isBindingCurrentDevice;
        private set
        {
            // While a bind is running, CanBindCurrentDevice is false, so a second bind request
            // cannot start.
            _isBindingCurrentDevice = value;
            OnPropertyChanged(nameof(IsBindingCurrentDevice));
            NotifyDeviceBindingStateChanged();
        }
    }

    public bool IsRemoteGatewayConnected
    {
        get => _isRemoteGatewayConnected;
        private set
        {
            // Each of the four remote flags funnels into NotifyRemoteConnectionStateChanged, so
            // the gateway and session texts are recomputed in one place.
            _isRemoteGatewayConnected = value;
            OnPropertyChanged(nameof(IsRemoteGatewayConnected));
            NotifyRemoteConnectionStateChanged();
        }
    }

    public bool IsRemoteGatewayConnecting
    {
        get => _isRemoteGatewayConnecting;
        private set
        {
            _isRemoteGatewayConnecting = value;
            OnPropertyChanged(nameof(IsRemoteGatewayConnecting));
            NotifyRemoteConnectionStateChanged();
        }
    }

    public bool IsRemoteSessionConnected
    {
        get => _isRemoteSessionConnected;
        private set
        {
            _isRemoteSessionConnected = value;
            OnPropertyChanged(nameof(IsRemoteSessionConnected));
            NotifyRemoteConnectionStateChanged();
        }
    }

    public bool IsRemoteSessionConnecting
    {
        get => _isRemoteSessionConnecting;
        private set
        {
            _isRemoteSessionConnecting = value;
            OnPropertyChanged(nameof(IsRemoteSessionConnecting));
            NotifyRemoteConnectionStateChanged();
        }
    }

    public string RemoteDeviceStatusMessage
    {
        get => _remoteDeviceStatusMessage;
        private set
        {
            // A plain message holder; nothing else here is derived from it.
            _remoteDeviceStatusMessage = value;
            OnPropertyChanged(nameof(RemoteDeviceStatusMessage));
        }
    }

    /// <summary>
    /// Reads Count on every call, so it is current only when PropertyChanged for HasMyDevices is
    /// raised after the list changes.
    /// </summary>
    public bool HasMyDevices => MyDevices.Count > 0;

    public bool CanLoadMyDevices =>
        CurrentUser != null && !IsLoadingMyDevices;

    /// <summary>
    /// The &amp;&amp; short-circuits, so CreateCurrentDeviceBindingRequest runs only once the
    /// cheaper checks pass; a null request (the current device cannot form one) disables binding.
    /// </summary>
    public bool CanBindCurrentDevice =>
        CurrentUser != null && IsConnected && !IsBindingCurrentDevice && CreateCurrentDeviceBindingRequest() != null;

    /// <summary>
    /// The gateway toggle needs the same identity request as binding, but is blocked only while the
    /// gateway is connecting, not while it is connected, so it can still be switched off.
    /// </summary>
    public bool CanToggleRemoteGateway =>
        CurrentUser != null && IsConnected && !IsRemoteGatewayConnecting && CreateCurrentDeviceBindingRequest() != null;

    /// <summary>
    /// All five conditions must hold. Example: an online device whose role is Viewer gives false,
    /// and so does an offline Owner.
    /// </summary>
    public bool CanConnectRemoteDevice =>
        CurrentUser != null &&
        SelectedRemoteDevice?.IsOnline == true &&
        SelectedRemoteDevice.Role != DeviceBindingRole.Viewer &&
        !IsRemoteSessionConnecting &&
        !IsRemoteSessionConnected;

    /// <summary>
    /// Disconnect is also offered while a session is still connecting, not only once it is
    /// connected.
    /// </summary>
    public bool CanDisconnectRemoteDevice =>
        IsRemoteSessionConnected || IsRemoteSessionConnecting;

    public Visibility MyDevicesPanelVisibility =>
        CurrentUser != null ? Visibility.Visible : Visibility.Collapsed;

    public string LocalDeviceTabLabel => GetLocalizedString("本地设备", "Local Devices");

    public string RemoteDeviceTabLabel => GetLocalizedString("远程设备", "Remote Devices");

    public string MyDevicesTitle => GetLocalizedString("我的设备", "My Devices");

    public string LoadMyDevicesLabel => IsLoadingMyDevices
        ? GetLocalizedString("刷新中", "Refreshing")
        : GetLocalizedString("刷新远程设备", "Refresh Remote");

    public string BindCurrentDeviceLabel => IsBindingCurrentDevice
        ? GetLocalizedString("绑定中", "Binding")
        : GetLocalizedString("绑定当前设备", "Bind Current");

    public string RemoteConnectLabel => GetLocalizedString("远程连接", "Remote Connect");

    public string RemoteDisconnectLabel => GetLocalizedString("断开远程", "Disconnect Remote");

    /// <summary>
    /// The connected state wins over the connecting state; only when neither is set does the label
    /// offer to start the gateway.
    /// </summary>
    public string RemoteGatewayToggleLabel => IsRemoteGatewayConnected
        ? GetLocalizedString("关闭远程网关", "Stop Gateway")
        : IsRemoteGatewayConnecting
            ? GetLocalizedString("网关上线中", "Starting Gateway")
            : GetLocalizedString("开启远程网关", "Start Gateway");

    public string RemoteGatewayStatusText => IsRemoteGatewayConnected
        ? GetLocalizedString("现场网关在线，远程电脑可连接当前设备", "Gateway online. Remote clients can connect.")
        : GetLocalizedString("连接本地设备后，可开启远程网关", "Connect a local device, then start the remote gateway.");

    /// <summary>
    /// Chooses the hint by sign-in alone; whether the list is empty is left to the view.
    /// </summary>
    public string RemoteDevicePlaceholder => CurrentUser is null
        ? GetLocalizedString("登录后可查看已绑定设备", "Sign in to view bound devices")
        : GetLocalizedString("暂无绑定设备，连接本地设备后可绑定", "No bound devices yet. Connect a local device to bind it.");

    #endregion

    /// <summary>
    /// 认证状态 - 当前认证状态
    /// Supabase 邮箱登录和会话状态变化时更新
    /// </summary>
    public AuthStatus AuthStatus
    {
        get => _authStatus;
        private set
        {
            // Besides the auth texts, this refreshes binding state, so device-binding availability
            // is re-read whenever the sign-in state moves.
            _authStatus = value;
            OnPropertyChanged(nameof(AuthStatus));
            OnPropertyChanged(nameof(IsSignedIn));
            OnPropertyChanged(nameof(AuthStatusText));
            OnPropertyChanged(nameof(UserName));
            OnPropertyChanged(nameof(UserRole));
            OnPropertyChanged(nameof(UserAvatarText));
            OnPropertyChanged(nameof(UserAvatarBrush));
            OnPropertyChanged(nameof(AccountActionLabel));
            OnPropertyChanged(nameof(CanSync));
            NotifyDeviceBindingStateChanged();
        }
    }

    /// <summary>
    /// 当前登录用户会话信息
    /// 包含用户邮箱、昵称、头像等信息
    /// </summary>
    public UserSession? CurrentUser
    {
        get => _currentUser;
        private set
        {
            // AuthStatusText is not raised here, since it depends only on AuthStatus.
            _currentUser = value;
            OnPropertyChanged(nameof(CurrentUser));
            OnPropertyChanged(nameof(IsSignedIn));
            OnPropertyChanged(nameof(UserName));
            OnPropertyChanged(nameof(UserRole));
            OnPropertyChanged(nameof(UserAvatarText));
            OnPropertyChanged(nameof(UserAvatarBrush));
            OnPropertyChanged(nameof(AccountActionLabel));
            OnPropertyChanged(nameof(CanSync));
            NotifyDeviceBindingStateChanged();
        }
    }

    /// <summary>
    /// 最后一次认证错误信息
    /// 用于展示登录失败的原因
    /// </summary>
    public string? LastAuthError
    {
        get => _lastAuthError;
        private set
        {
            // Only stored and announced; nothing here clears it on a later successful sign-in.
            _lastAuthError = value;
            OnPropertyChanged(nameof(LastAuthError));
        }
    }

    /// <summary>
    /// 最后一次同步的消息
    /// 记录同步状态和结果
    /// </summary>
    public string? LastSyncMessage
    {
        get => _lastSyncMessage;
        private set
        {
            // UserRole is re-raised as well, so whatever UserRole shows is re-read after each
            // change of sync message.
            _lastSyncMessage = value;
            OnPropertyChanged(nameof(LastSyncMessage));
            OnPropertyChanged(nameof(UserRole));
        }
    }

    /// <summary>
    /// 最后一次数据同步的时间戳
    /// 用于在 UI 中显示同步状态
    /// </summary>
    public DateTime? LastSyncedAt
    {
        get => _lastSyncedAt;
        private set
        {
            // Re-raises UserRole for the same reason as LastSyncMessage.
            _lastSyncedAt = value;
            OnPropertyChanged(nameof(LastSyncedAt));
            OnPropertyChanged(nameof(UserRole));
        }
    }

    /// <summary>
    /// Needs both a user and the SignedIn status, so during Syncing or SyncFailed it is false even
    /// when CurrentUser is set. As a result, CanSync and AccountActionLabel also treat those states
    /// as signed out.
    /// </summary>
    public bool IsSignedIn => CurrentUser != null && AuthStatus == AuthStatus.SignedIn;

    /// <summary>
    /// The default arm covers every status not listed, such as being signed out, and shows "Local
    /// mode".
    /// </summary>
    public string AuthStatusText => AuthStatus switch
    {
        AuthStatus.SigningIn => GetLocalizedString("登录中", "Signing in"),
        AuthStatus.SignedIn => GetLocalizedString("已登录", "Signed in"),
        AuthStatus.TokenExpired => GetLocalizedString("登录已过期", "Session expired"),
        AuthStatus.Syncing => GetLocalizedString("同步中", "Syncing"),
        AuthStatus.SyncFailed => GetLocalizedString("同步失败", "Sync failed"),
        _ => GetLocalizedString("本地模式", "Local mode")
    };

    public string AccountActionLabel => IsSignedIn ? GetLocalizedString("账号中心", "Account") : GetLocalizedString("邮箱登录", "Email sign in");

    public string SyncNowLabel => GetLocalizedString("同步云端", "Sync Cloud");

    public bool CanSync => IsSignedIn && AuthStatus != AuthStatus.Syncing;

    /// <summary>
    /// Without sign-in, the fixed "QC" label is shown; otherwise the catalog chooses a label for
    /// the avatar key, which may be null.
    /// </summary>
    public string UserAvatarText => IsSignedIn ? DefaultAvatarCatalog.GetLabel(CurrentUser?.AvatarKey) : "QC";

    /// <summary>
    /// Builds a new brush on every read instead of caching one.
    /// </summary>
    public Brush UserAvatarBrush => CreateAvatarBrush(CurrentUser?.AvatarKey);

    /// <summary>
    /// The catalog returns color strings that ColorConverter parses; ConvertFromString throws a
    /// FormatException for a string it cannot parse. The gradient runs diagonally from the top-left
    /// (0,0) to the bottom-right (1,1) in relative coordinates.
    /// </summary>
    private static Brush CreateAvatarBrush(string? avatarKey)
    {
        return new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(DefaultAvatarCatalog.GetStartColor(avatarKey)),
            (Color)ColorConverter.ConvertFromString(DefaultAvatarCatalog.GetEndColor(avatarKey)),
            new System.Windows.Point(0, 0),
            new System.Windows.Point(1, 1));
    }

    /// <summary>
    /// 是否有可用串口
    /// </summary>
    public bool HasAvailablePorts => AvailablePorts.Count > 0;

    /// <summary>
    /// 是否可以连接
    /// </summary>
    public bool CanConnect => !IsConnected && !IsConnecting && !IsScanningDevices && SelectedPort != null;

    /// <summary>
    /// 是否可以断开
    /// </summary>
    public bool CanDisconnect => IsConnected && !IsConnecting;

    /// <summary>
    /// 是否可以搜索设备
    /// </summary>
    public bool CanSearchDevices => !IsConnected && !IsConnecting && !IsScanningDevices;

    /// <summary>
    /// 连接按钮文本
    /// </summary>
    public string ConnectionButtonText => IsConnected
        ? GetLocalizedString("断开连接", "Disconnect")
        : GetLocalizedString("连接", "Connect");

    /// <summary>
    /// 刷新按钮文本
    /// </summary>
    public string RefreshPortsLabel => GetLocalizedString("刷新", "Refresh");

    /// <summary>
    /// 设备连接标题
    /// </summary>
    public string DeviceConnectionLabel => GetLocalizedString("设备连接", "Device Connection");

    /// <summary>
    /// 串口选择占位文本
    /// </summary>
    public string DevicePickerPlaceholder => GetLocalizedString("未发现设备，请点击刷新", "No device found. Click refresh.");

    /// <summary>
    /// 连接状态文本
    /// </summary>
    public string ConnectionStatusText => IsConnecting
        ? GetLocalizedString("连接中", "Connecting")
        : IsScanningDevices
            ? GetLocalizedString("搜索中", "Searching")
            : IsConnected
                ? GetLocalizedString("已连接", "Connected")
                : !HasAvailablePorts
                    ? GetLocalizedString("未连接", "Not Connected")
                    : GetLocalizedString("已发现设备", "Device Found");
}
