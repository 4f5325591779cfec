/*
 * Holds MainViewModel's state fields and its startup wiring. The constructor creates the
 * connection coordinator, the command session and the colorimeter command service, and gives them
 * delegates that read and set this view model's own properties. It subscribes to device,
 * remote-service and child view-model events, then loads the saved workspace, and only then turns
 * autosave on, refreshes the child view models and registers for messenger messages. Loading goes
 * through ApplyWorkspaceData. That method sets the language and product, resets the device
 * display, and rebuilds the project list and the per-project runtime state, skipping empty
 * auto-named projects. SetActiveProduct switches the product, drops any live connection and raises
 * notifications for every product-dependent property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Model;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Service;
using 光泽度Pro.ViewModel.Common;
using 光泽度Pro.ViewModel.InputBridge;

namespace 光泽度Pro.ViewModel
{
    public partial class MainViewModel : ObservableObject,
        IDisposable,
        IRecipient<Core.Messages.GlossDataMessage>,
        IRecipient<Core.Messages.TransmittanceDataMessage>,
        IRecipient<Core.Messages.TransmittanceDeviceInfoMessage>,
        IRecipient<Core.Messages.DeviceIdentifiedMessage>
    {
        /// <summary>
        /// GetProductDisplayName and GetProductShortName compare this with "zh", so any other value
        /// selects the English names.
        /// </summary>
        private string _currentLanguage = "zh";
        private readonly TrendChartState _trendChart = new TrendChartState();
        /// <summary>
        /// Starts as a profile named "---". The constructor assigns an equal profile again through
        /// the CurrentDevice property.
        /// </summary>
        private 光泽度Pro.Core.Models.DeviceProfile _currentDevice = new 光泽度Pro.Core.Models.DeviceProfile("---", true, true, true);
        /// <summary>
        /// Set of gloss angles, as integers, that are currently shown.
        /// </summary>
        private readonly HashSet<int> _visibleMeasurementAngles = new HashSet<int>();
        private readonly HistoryViewState _historyView = new HistoryViewState();
        /// <summary>
        /// Runtime state for each project, keyed by project Id. ApplyWorkspaceData clears and
        /// refills it, and CreateDefaultWorkspace empties it.
        /// </summary>
        private readonly Dictionary<string, ProjectRuntimeState> _projectStates = new();
        private DateTime _pendingV3MeasurementStartedAt = DateTime.MinValue;
        /// <summary>
        /// Angles of the pending V3 measurement. Receive clears this set when a reading has no
        /// usable angle.
        /// </summary>
        private readonly HashSet<int> _pendingV3Angles = new HashSet<int>();
        private ObservableCollection<DevicePortOption> _availablePorts = new ObservableCollection<DevicePortOption>();
        private string _lastConnectionError = "";
        private string _deviceSearchStatus = "";
        public ObservableCollection<光泽度Pro.Model.BoundDevice> MyDevices { get; } = new ObservableCollection<光泽度Pro.Model.BoundDevice>();
        private string _remoteDeviceStatusMessage = "";
        private string _lastAuthError = "";
        private string _lastSyncMessage = "";
        private ObservableCollection<光泽度Pro.Model.ProjectItem> _projects = new ObservableCollection<光泽度Pro.Model.ProjectItem>();
        private ProductKind _activeProductKind = ProductKind.Gloss;
        private ObservableCollection<ProductSelectionOption> _availableProducts = new ObservableCollection<ProductSelectionOption>();
        public ShellViewModel Shell { get; } = new ShellViewModel();
        public ProductWorkspaceViewModel GlossWorkspace { get; } = new ProductWorkspaceViewModel(ProductKind.Gloss);
        public ProductWorkspaceViewModel ColorimeterWorkspace { get; } = new ProductWorkspaceViewModel(ProductKind.Colorimeter);
        public ProductWorkspaceViewModel ReflectanceWorkspace { get; } = new ProductWorkspaceViewModel(ProductKind.Reflectance);
        public ProductWorkspaceViewModel TransmittanceWorkspace { get; } = new ProductWorkspaceViewModel(ProductKind.Transmittance);
        public GlossMeasurementResultViewModel GlossMeasurementResult { get; } = new GlossMeasurementResultViewModel();
        public GlossTrendQualityViewModel GlossTrendQuality { get; } = new GlossTrendQualityViewModel();
        public ColorimeterQcViewModel ColorimeterQc { get; } = new ColorimeterQcViewModel();
        public ColorimeterDeviceViewModel ColorimeterDevice { get; } = new ColorimeterDeviceViewModel();
        public ColorimeterSpectrumViewModel ColorimeterSpectrum { get; } = new ColorimeterSpectrumViewModel();
        public ColorimeterHistoryViewModel ColorimeterHistory { get; } = new ColorimeterHistoryViewModel();
        public ColorimeterStandardSamplesViewModel ColorimeterStandards { get; } = new ColorimeterStandardSamplesViewModel();
        public 光泽度Pro.ViewModel.Common.QcWorkspaceViewModel CommonQcWorkspace { get; } = new 光泽度Pro.ViewModel.Common.QcWorkspaceViewModel();
        public 光泽度Pro.ViewModel.InputBridge.InputBridgeViewModel InputBridge { get; } = new 光泽度Pro.ViewModel.InputBridge.InputBridgeViewModel();

        /// <summary>
        /// Three fixed channels, each with a key, a Chinese label and a hex colour. The key
        /// "visible" matches the defaults of the selected and current channel fields below.
        /// </summary>
        public ObservableCollection<TransmittanceChannelOption> TransmittanceChannels { get; } = new ObservableCollection<TransmittanceChannelOption>
        {
            new TransmittanceChannelOption("visible", "可见光", "#22A06B"),
            new TransmittanceChannelOption("infrared", "红外", "#D94841"),
            new TransmittanceChannelOption("ultraviolet", "紫外", "#7C5CFF")
        };

        private string _selectedTransmittanceChannelKey = "visible";
        private string _transmittanceCurrentChannel = "visible";
        private string _transmittanceStatus = "";
        /// <summary>
        /// Uses case-insensitive comparison, so "Visible" and "visible" count as one channel. Only
        /// the visible channel is in the set at start.
        /// </summary>
        private readonly HashSet<string> _transmittanceSupportedChannels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "visible" };
        private string _colorimeterDeviceInfoSummary = "未读取";
        private string _colorimeterLastFrameSummary = "等待设备数据";
        private string _colorimeterSpectrumSummary = "-";
        /// <summary>
        /// The bar list and the two spectrum value lists are passed as they are to
        /// ColorimeterSpectrum by RefreshColorimeterSpectrumViewModel.
        /// </summary>
        private ObservableCollection<ColorimeterSpectrumBarItem> _colorimeterSpectrumBars = new ObservableCollection<ColorimeterSpectrumBarItem>();
        private ObservableCollection<double> _colorimeterStandardSpectrumValues = new ObservableCollection<double>();
        private ObservableCollection<double> _colorimeterSampleSpectrumValues = new ObservableCollection<double>();

        /// <summary>
        /// Built once from the fitted wavelengths and formatted with the invariant culture, so the
        /// axis numbers look the same under any system locale.
        /// </summary>
        public IReadOnlyList<string> ColorimeterSpectrumLabels { get; } =
            ColorimeterSpectrumCurve.FittedWavelengths.Select(value => value.ToString(CultureInfo.InvariantCulture)).ToArray();

        private bool _isColorimeterStandardSpectrumVisible = true;
        private bool _isColorimeterSampleSpectrumVisible = true;
        private ObservableCollection<ColorimeterEventLogItem> _colorimeterEventLogs = new ObservableCollection<ColorimeterEventLogItem>();
        private string _colorimeterColorSpace = "CIE-Lab";
        private int _colorimeterSecondIlluminantCode = 5;
        private double _colorimeterDeltaE76Tolerance = 2.0;
        private double _colorimeterCmcTolerance = 2.0;
        private double _colorimeterDeltaE00Tolerance = 2.0;
        private double _colorimeterDeltaE94Tolerance = 2.0;
        private ObservableCollection<ColorimeterMeasurementItem> _colorimeterMeasurements = new ObservableCollection<ColorimeterMeasurementItem>();

        /// <summary>
        /// Each option list takes the first tuple item of every definition entry, in definition
        /// order.
        /// </summary>
        public ObservableCollection<string> ColorimeterColorSpaceOptions { get; } =
            new ObservableCollection<string>(ColorimeterColorSpaceDefinitions.Select(item => item.Item1));
        public ObservableCollection<string> ColorimeterFormulaOptions { get; } =
            new ObservableCollection<string>(ColorimeterFormulaDefinitions.Select(item => item.Item1));
        public ObservableCollection<string> ColorimeterIlluminantOptions { get; } =
            new ObservableCollection<string>(ColorimeterIlluminantDefinitions.Select(item => item.Item1));
        public ObservableCollection<string> ColorimeterObserverOptions { get; } =
            new ObservableCollection<string>(ColorimeterObserverDefinitions.Select(item => item.Item1));
        public ObservableCollection<string> ColorimeterLanguageOptions { get; } =
            new ObservableCollection<string>(ColorimeterLanguageDefinitions.Select(item => item.Item1));

        private string _colorimeterIlluminant = "D65";
        private string _colorimeterObserver = "10°";
        private string _colorimeterFormula = "dE*00";
        private double _colorimeterTolerance = 1.0;
        private ObservableCollection<MeasurementItem> _measurements = new ObservableCollection<MeasurementItem>();
        /// <summary>
        /// LatestMeasurement starts as an empty sample instead of null. The constructor assigns a
        /// fresh empty sample again.
        /// </summary>
        private MeasurementItem _latestMeasurement = CreateEmptyMeasurement();
        private ObservableCollection<MeasurementItem> _standards = new ObservableCollection<MeasurementItem>();
        private double _tolerance20 = 2.0;
        private double _tolerance60 = 2.0;
        private double _tolerance85 = 2.0;
        private double _hazeFactor = 0.12;

        /// <summary>
        /// The order of the steps matters. The coordinator must exist before the session and
        /// services that capture it. Event handlers must be attached before the workspace loads.
        /// Autosave stays off until loading has finished.
        /// </summary>
        public MainViewModel()
        {
            // Device is created and subscribed before any workspace data is applied, so the reset
            // done by ApplyDeviceData reaches Device_PropertyChanged.
            Device = new DeviceInfo();
            Device.PropertyChanged += Device_PropertyChanged;
            // Any add, remove or reset in MyDevices refreshes the device-binding state.
            MyDevices.CollectionChanged += (_, _) => NotifyDeviceBindingStateChanged();

            _deviceConnectionCoordinator = new DeviceConnectionCoordinator();
            // The session gets the measure timeout and a callback that sets the capture target
            // back to Sample. When that callback runs is decided by the session.
            _deviceCommandSession = new DeviceCommandSession(
                MeasureCommandTimeoutMs,
                () => _pendingCaptureTarget = MeasurementCaptureTarget.Sample);
            // The service reads the product, the connection state and the transport through
            // delegates, so it sees their values at each call, not at construction. It sends
            // through the coordinator and reports errors, frame summaries, log entries and
            // localized text back through this view model.
            _colorimeterCommandService = new ColorimeterCommandService(
                () => ActiveProductKind,
                () => _deviceConnectionCoordinator.IsConnected,
                () => _deviceConnectionCoordinator.TransportKind,
                _deviceConnectionCoordinator.SendRawDataAsync,
                _deviceCommandSession,
                value => LastConnectionError = value,
                value => ColorimeterLastFrameSummary = value,
                AddColorimeterEventLog,
                GetLocalizedString);

            // Each setter delegate writes through this view model's own property, so edits from
            // the operations panel go through the same setters as other code. The async delegates
            // are the device actions the panel can start.
            ColorimeterOperations = new ColorimeterOperationsViewModel(
                value => ColorimeterColorSpace = value,
                value => ColorimeterIlluminant = value,
                value => ColorimeterObserver = value,
                value => ColorimeterSecondIlluminant = value,
                value => ColorimeterSecondObserver = value,
                value => ColorimeterFormula = value,
                value => ColorimeterLanguage = value,
                value => ColorimeterDeltaE76Tolerance = value,
                value => ColorimeterCmcTolerance = value,
                value => ColorimeterDeltaE00Tolerance = value,
                value => ColorimeterDeltaE94Tolerance = value,
                ReadColorimeterDeviceInfoAsync,
                WhiteCalibrateColorimeterAsync,
                BlackCalibrateColorimeterAsync,
                WriteColorimeterSettingsAsync,
                MeasureColorimeterStandardAsync,
                MeasureColorimeterSampleAsync,
                ClearColorimeterEventLogs);

            CurrentDevice = new 光泽度Pro.Core.Models.DeviceProfile("---", true, true, true);
            _dataService = new DataService();
            _authService = new EmailAuthService();
            _syncService = new LanritiaApiSyncService();
            _cloudEndpointConfig = LanritiaCloudEndpointConfig.Load();
            // The binding service takes its base URL from the endpoint config loaded on the line
            // above, so that Load must come first.
            _deviceBindingService = new DeviceBindingService(_cloudEndpointConfig.ApiBaseUrl);
            _remoteGatewayService = new RemoteDeviceGatewayService(HandleRemoteGatewayCommandAsync);
            _remoteDeviceClientService = new RemoteDeviceClientService();

            // All four handlers go through InvokeOnApplicationDispatcher, so the bound properties
            // are set on the dispatcher thread whatever thread raises the event. The status
            // handlers read IsConnected from the service instead of the event argument.
            _remoteGatewayService.StatusChanged += status =>
                InvokeOnApplicationDispatcher(() => IsRemoteGatewayConnected = _remoteGatewayService.IsConnected);
            _remoteGatewayService.ErrorOccurred += error =>
                InvokeOnApplicationDispatcher(() => RemoteDeviceStatusMessage = "远程网关：" + error);
            _remoteDeviceClientService.StatusChanged += status =>
                InvokeOnApplicationDispatcher(() => IsRemoteSessionConnected = _remoteDeviceClientService.IsConnected);
            _remoteDeviceClientService.ErrorOccurred += error =>
                InvokeOnApplicationDispatcher(() => RemoteDeviceStatusMessage = "远程连接：" + error);

            // The coordinator checks this predicate, so it saves only while autosave is on, no
            // workspace is being applied, and the view model is not disposed.
            _workspaceCoordinator = new WorkspaceCoordinator(
                _dataService,
                CreateWorkspaceData,
                () => _isAutoSaveEnabled && !_isApplyingWorkspace && !_disposed,
                1500);

            // Debounce timer for the search box. Its tick stops the timer and refreshes the
            // history from page 1.
            _searchRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SearchDebounceMs) };
            _searchRefreshTimer.Tick += SearchRefreshTimer_Tick;

            // Connection, error, model and colorimeter-frame events from the coordinator are wired
            // before any connection can be opened.
            _deviceConnectionCoordinator.ConnectionStatusChanged += OnCommunicationConnectionChanged;
            _deviceConnectionCoordinator.ErrorOccurred += OnCommunicationError;
            _deviceConnectionCoordinator.ModelReceived += OnModelReceived;
            _deviceConnectionCoordinator.ColorimeterFrameReceived += OnColorimeterFrameReceived;

            ColorimeterSpectrum.VisibilitySelectionChanged += ColorimeterSpectrum_VisibilitySelectionChanged;
            ColorimeterHistory.ColumnSettingsChanged += ColorimeterHistory_ColumnSettingsChanged;
            // The colorimeter history and the common history each report column changes. The two
            // handlers copy the settings across in opposite directions.
            CommonMeasurementHistory.ColumnSettingsChanged += CommonMeasurementHistory_ColumnSettingsChanged;

            // The collections are reset through their properties before the load, so bindings see
            // fresh, empty collections.
            Projects = new ObservableCollection<光泽度Pro.Model.ProjectItem>();
            Measurements = new ObservableCollection<MeasurementItem>();
            Standards = new ObservableCollection<MeasurementItem>();
            LatestMeasurement = CreateEmptyMeasurement();

            // Product options are built before the load, so SetActiveProduct, called during
            // ApplyWorkspaceData, finds a matching option to select.
            RefreshProductOptions();
            InitializeChartData();
            LoadWorkspaceOrCreateDefault();
            // Autosave turns on only after the load, so applying saved data does not write the
            // workspace straight back.
            _isAutoSaveEnabled = true;

            RefreshCommonDeviceInfo();
            RefreshColorimeterOperationsViewModel();
            RefreshColorimeterDeviceViewModel();
            RefreshColorimeterQcViewModel();
            RefreshColorimeterSpectrumViewModel();
            RefreshColorimeterHistoryViewModel();
            RefreshColorimeterStandardSamplesViewModel();
            RefreshGlossDisplayViewModels();

            // RegisterAll subscribes this object for each IRecipient<T> it implements, which are
            // the four message types in the class declaration. WeakReferenceMessenger holds this
            // object only weakly.
            WeakReferenceMessenger.Default.RegisterAll(this);
            // The returned task is not awaited, so the constructor finishes before the session
            // restore completes.
            RestoreAuthSessionAsync();
        }

        /// <summary>
        /// Runs the action at once when there is no Application or when the caller is already on
        /// the dispatcher thread. Otherwise it blocks until the dispatcher has run the action.
        /// </summary>
        private static void InvokeOnApplicationDispatcher(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }
            dispatcher.Invoke(action);
        }

        /// <summary>
        /// Returns a new object on each call, with blank id, name and timestamp and type "sample".
        /// </summary>
        public static MeasurementItem CreateEmptyMeasurement()
        {
            return new MeasurementItem
            {
                Id = "",
                Name = "",
                Timestamp = "",
                Type = "sample"
            };
        }

        /// <summary>
        /// The option labels use CurrentLanguage at build time, so the list has to be rebuilt to
        /// show a new language. The selection is then matched again to the active product.
        /// </summary>
        private void RefreshProductOptions()
        {
            AvailableProducts = new ObservableCollection<ProductSelectionOption>(
                ProductRegistry.All.Select(definition => ProductSelectionOption.From(definition, CurrentLanguage)));
            SyncSelectedProductOption();
        }

        private void SyncSelectedProductOption()
        {
            // Falls back to the first option when none matches the active kind, and to null when
            // the list is empty. The backing field is set directly, so the change is raised by
            // hand below.
            _selectedProductOption = AvailableProducts.FirstOrDefault(item => item.Kind == ActiveProductKind)
                ?? AvailableProducts.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedProductOption));
            RefreshShellViewModel();
        }

        /// <summary>
        /// Switches the active product and refreshes everything that depends on it. The
        /// saveWorkspace flag lets a caller skip the autosave at the end.
        /// </summary>
        private void SetActiveProduct(ProductKind kind, bool saveWorkspace = true)
        {
            // The enum's default value is treated as Gloss.
            if (kind == default(ProductKind))
            {
                kind = ProductKind.Gloss;
            }

            // Picking the product that is already active only re-syncs the selection. It raises no
            // product notifications and does no save.
            if (_activeProductKind == kind)
            {
                SyncSelectedProductOption();
                return;
            }

            // A live connection is dropped when the product changes, and a localized message asks
            // the user to reconnect.
            if (IsConnected)
            {
                Disconnect();
                LastConnectionError = GetLocalizedString("已切换产品，请重新连接设备", "Product changed. Reconnect the device.");
            }

            // The field is written before SyncSelectedProductOption, because that method looks up
            // the option by ActiveProductKind.
            _activeProductKind = kind;
            SyncSelectedProductOption();
            OnPropertyChanged(nameof(ActiveProductKind));
            OnPropertyChanged(nameof(CurrentProductDisplayName));
            OnPropertyChanged(nameof(CurrentProductShortName));
            OnPropertyChanged(nameof(ProductIdentityDisplayText));
            OnPropertyChanged(nameof(ProductIdentityHintText));
            OnPropertyChanged(nameof(CommonStartupVisibility));
            OnPropertyChanged(nameof(GlossWorkspaceVisibility));
            OnPropertyChanged(nameof(ColorimeterWorkspaceVisibility));
            OnPropertyChanged(nameof(ReflectanceWorkspaceVisibility));
            OnPropertyChanged(nameof(TransmittanceWorkspaceVisibility));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(MonitoringLabel));
            OnPropertyChanged(nameof(StartupTitle));
            OnPropertyChanged(nameof(StartupSubtitle));
            OnPropertyChanged(nameof(StartupStatusTitle));
            OnPropertyChanged(nameof(StartupStatusDetail));

            // Product defaults are applied before RefreshPreview, so the preview is built from the
            // new product's defaults.
            InputBridge.ApplyProductDefaults(_activeProductKind);
            InputBridge.RefreshPreview(BuildInputBridgeContext());
            RefreshCommonQcViewModels();
            RefreshCommonDeviceInfo();
            NotifyTransmittanceProperties();

            // ApplyWorkspaceData passes false, so switching the product while loading does not
            // start a save.
            if (saveWorkspace)
            {
                AutoSaveWorkspace();
            }
        }

        /// <summary>
        /// Any language other than "zh" returns the English name from the product definition.
        /// </summary>
        private string GetProductDisplayName(ProductKind kind)
        {
            var definition = ProductRegistry.Get(kind);
            return CurrentLanguage == "zh" ? definition.DisplayNameZh : definition.DisplayNameEn;
        }

        private string GetProductShortName(ProductKind kind)
        {
            var definition = ProductRegistry.Get(kind);
            return CurrentLanguage == "zh" ? definition.ShortNameZh : definition.ShortNameEn;
        }

        /// <summary>
        /// Hands the load to the workspace coordinator. It passes callbacks for applying saved
        /// data, for the empty fallback, for loading the active project's state, and for setting
        /// _isApplyingWorkspace while data is applied. That flag blocks autosave and the
        /// column-settings handlers.
        /// </summary>
        private void LoadWorkspaceOrCreateDefault()
        {
            _workspaceCoordinator.LoadWorkspaceOrCreateDefault(
                ApplyWorkspaceData,
                CreateDefaultWorkspace,
                LoadActiveProjectState,
                isApplying => _isApplyingWorkspace = isApplying);
        }

        /// <summary>
        /// Fallback when no workspace is loaded. It sets an empty project list, clears the runtime
        /// states and then loads the active project state.
        /// </summary>
        private void CreateDefaultWorkspace()
        {
            Projects = new ObservableCollection<光泽度Pro.Model.ProjectItem>();
            _projectStates.Clear();
            LoadActiveProjectState();
        }

        /// <summary>
        /// The language is set first, so localized defaults such as the untitled project name and
        /// the device name use the loaded language.
        /// </summary>
        private void ApplyWorkspaceData(WorkspaceData workspace)
        {
            // A blank saved language falls back to "zh".
            CurrentLanguage = string.IsNullOrWhiteSpace(workspace.CurrentLanguage) ? "zh" : workspace.CurrentLanguage;
            SetActiveProduct(ProductRegistry.FromKey(workspace.ActiveProductKind), false);
            // The saved device data is passed on, and ApplyDeviceData resets the device display.
            ApplyDeviceData(workspace.LastDevice);
            _projectStates.Clear();

            var projects = new ObservableCollection<光泽度Pro.Model.ProjectItem>();
            var activeProjectId = workspace.ActiveProjectId;
            // Saved projects that only hold an empty auto-created project are skipped.
            foreach (var projectData in workspace.Projects.Where(item => !IsEmptyAutoCreatedProject(item)))
            {
                // A project with no id gets a new GUID in "N" format (32 hex digits, no hyphens).
                // Such an id cannot equal activeProjectId, so that project is active only through
                // its own IsActive flag.
                var id = string.IsNullOrWhiteSpace(projectData.Id) ? Guid.NewGuid().ToString("N") : projectData.Id;
                // Either the project's own flag or a match with the workspace's ActiveProjectId
                // marks it active.
                var isActive = projectData.IsActive || id == activeProjectId;
                var project = new 光泽度Pro.Model.ProjectItem(
                    string.IsNullOrWhiteSpace(projectData.ProjectName)
                        ? GetLocalizedString("未命名项目", "Untitled Project")
                        : projectData.ProjectName,
                    isActive,
                    id)
                {
                    CloudId = projectData.CloudId,
                    CreatedDate = projectData.CreatedDate == default(DateTime) ? DateTime.Now : projectData.CreatedDate,
                    Description = projectData.Description ?? string.Empty
                };
                projects.Add(project);
                // A later project with the same id replaces the earlier entry in _projectStates,
                // while both projects stay in the list.
                _projectStates[project.Id] = CreateProjectState(projectData);
            }

            // When no project is active, the first one is made active. An empty list stays empty.
            if (!projects.Any(p => p.IsActive) && projects.Count > 0)
            {
                projects[0].IsActive = true;
            }

            // The finished collection is assigned in one step instead of being filled while bound.
            Projects = projects;
        }

        /// <summary>
        /// Returns true only when the name looks auto-created and every content field is empty.
        /// Those fields are the description, the cloud id, the gloss measurements and standards,
        /// the colorimeter measurements, the QC standards and the QC measurements. A null
        /// ColorimeterData counts as no colorimeter measurements.
        /// </summary>
        private static bool IsEmptyAutoCreatedProject(ProjectData projectData)
        {
            if (IsAutoCreatedProjectName(projectData.ProjectName)
                && string.IsNullOrWhiteSpace(projectData.Description)
                && string.IsNullOrWhiteSpace(projectData.CloudId)
                && projectData.Measurements.Count == 0
                && projectData.Standards.Count == 0)
            {
                if ((projectData.ColorimeterData?.Measurements.Count ?? 0) == 0 && projectData.QcStandards.Count == 0)
                {
                    return projectData.QcMeasurements.Count == 0;
                }
            }
            return false;
        }

        private static bool IsAutoCreatedProjectName(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName))
            {
                return false;
            }
            // Example: " New Project 3 " trims to "New Project 3" and matches. "新建项目" with nothing
            // after it does not match, because its suffix is empty.
            var trimmed = projectName.Trim();
            return HasNumberSuffix(trimmed, "新建项目") || HasNumberSuffix(trimmed, "New Project");
        }

        private static bool HasNumberSuffix(string text, string prefix)
        {
            // The prefix test ignores case, so "new project12" has the suffix "12" and counts as
            // auto-created.
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var suffix = text.Substring(prefix.Length).Trim();
            // The suffix must be non-empty and made only of digits. "New Project 2a" fails this
            // test. char.IsDigit also accepts other Unicode decimal digits.
            return suffix.Length > 0 && suffix.All(char.IsDigit);
        }

        /// <summary>
        /// Resets Device to a disconnected placeholder. It gets a localized "Not Connected" name,
        /// "---" as model and serial, the default calibration date and zero battery.
        /// </summary>
        private void ApplyDeviceData(DeviceData device)
        {
            Device.Name = GetLocalizedString("未连接", "Not Connected");
            Device.Model = "---";
            Device.SerialNumber = "---";
            Device.LastCalibration = default(DateTime);
            Device.BatteryLevel = 0;
            Device.IsConnected = false;
        }
    }
}
