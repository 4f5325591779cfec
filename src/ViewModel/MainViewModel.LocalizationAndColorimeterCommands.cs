/*
 * Handles teardown of the main view model, the bilingual text that the UI binds to, the gloss
 * trend chart refresh and the colorimeter commands. Each label is a computed property that picks
 * its Chinese or English text from CurrentLanguage on every read, so UpdateAllLocalizedProperties
 * raises change notifications and refreshes the child view models to make bound controls show a
 * new language. The colorimeter calibration and measurement requests either forward a named
 * business command over a connected remote session or build a frame through the device connection
 * coordinator and send it through the colorimeter command service. A retest records the chosen
 * history item as pending before it starts a measurement of the same type. Dispose saves the
 * workspace first and then detaches and disposes collaborators, ending with blocking remote
 * disconnects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products.Colorimeter;

namespace 光泽度Pro.ViewModel
{
    public partial class MainViewModel : ObservableObject, IDisposable, IRecipient<GlossDataMessage>, IRecipient<TransmittanceDataMessage>, IRecipient<TransmittanceDeviceInfoMessage>, IRecipient<DeviceIdentifiedMessage>
    {
        #region 多语言支持

        /// <summary>
        /// Releases timers, messenger registrations, event subscriptions, coordinators and remote
        /// connections; the _disposed guard makes any second call a no-op.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // The workspace is saved before _disposed is set and before any collaborator is
                // disposed, so the save still runs against live objects.
                ForceSaveWorkspace();
                _disposed = true;
                _workspaceCoordinator.Dispose();
                // The refresh timer is stopped and its Tick handler removed so no search refresh
                // fires on a disposed view model.
                _searchRefreshTimer.Stop();
                _searchRefreshTimer.Tick -= SearchRefreshTimer_Tick;
                // Any scheduled visibility refresh is cancelled before the command session is
                // disposed.
                CancelPendingV3VisibilityRefresh();
                _deviceCommandSession.Dispose();
                Device.PropertyChanged -= Device_PropertyChanged;
                // Unregisters each of the four message types this class receives as an IRecipient,
                // so the messenger no longer delivers gloss, transmittance or identification
                // messages here.
                WeakReferenceMessenger.Default.Unregister<GlossDataMessage>(this);
                WeakReferenceMessenger.Default.Unregister<TransmittanceDataMessage>(this);
                WeakReferenceMessenger.Default.Unregister<TransmittanceDeviceInfoMessage>(this);
                WeakReferenceMessenger.Default.Unregister<DeviceIdentifiedMessage>(this);
                // Event handlers are detached from the coordinator and the child view models so
                // their events no longer call back into this instance; the coordinator's frame
                // event is removed before the coordinator itself is disposed.
                _deviceConnectionCoordinator.ColorimeterFrameReceived -= OnColorimeterFrameReceived;
                ColorimeterSpectrum.VisibilitySelectionChanged -= ColorimeterSpectrum_VisibilitySelectionChanged;
                ColorimeterHistory.ColumnSettingsChanged -= ColorimeterHistory_ColumnSettingsChanged;
                CommonMeasurementHistory.ColumnSettingsChanged -= CommonMeasurementHistory_ColumnSettingsChanged;
                _deviceConnectionCoordinator.Dispose();
                // Dispose is synchronous, so both remote disconnects are awaited by blocking the
                // calling thread, gateway first and then client; an exception from either would
                // propagate out of Dispose.
                _remoteGatewayService.DisconnectAsync().GetAwaiter().GetResult();
                _remoteDeviceClientService.DisconnectAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// None of the labels below store their text, so raising PropertyChanged for each one is
        /// the only way bindings re-read it through GetLocalizedString; a new localized property
        /// that is left out of this list keeps showing the old language until something else
        /// notifies it.
        /// </summary>
        private void UpdateAllLocalizedProperties()
        {
            // Product options are rebuilt first so the product selector and the product name
            // properties notified next read the new language.
            RefreshProductOptions();
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(BrandName));
            OnPropertyChanged(nameof(EditionName));
            OnPropertyChanged(nameof(ProductSelectorLabel));
            OnPropertyChanged(nameof(StartupTitle));
            OnPropertyChanged(nameof(StartupSubtitle));
            OnPropertyChanged(nameof(StartupStatusTitle));
            OnPropertyChanged(nameof(StartupStatusDetail));
            OnPropertyChanged(nameof(CurrentProductDisplayName));
            OnPropertyChanged(nameof(CurrentProductShortName));
            OnPropertyChanged(nameof(ProductIdentityDisplayText));
            OnPropertyChanged(nameof(ProductIdentityHintText));
            OnPropertyChanged(nameof(ColorimeterWorkspaceTitle));
            OnPropertyChanged(nameof(ColorimeterWorkspaceSubtitle));
            OnPropertyChanged(nameof(ColorimeterWorkspaceStatus));
            OnPropertyChanged(nameof(ColorimeterWorkspaceNextStep));
            OnPropertyChanged(nameof(TransmittanceStatusText));
            OnPropertyChanged(nameof(TransmittanceResultText));
            OnPropertyChanged(nameof(TransmittanceToleranceText));
            OnPropertyChanged(nameof(TransmittanceDifferenceHintText));
            OnPropertyChanged(nameof(TransmittanceWorkspaceVisibility));
            OnPropertyChanged(nameof(ColorimeterReadDeviceInfoLabel));
            OnPropertyChanged(nameof(ColorimeterWhiteCalibrationLabel));
            OnPropertyChanged(nameof(ColorimeterBlackCalibrationLabel));
            OnPropertyChanged(nameof(ColorimeterMeasureStandardLabel));
            OnPropertyChanged(nameof(ColorimeterMeasureSampleLabel));
            OnPropertyChanged(nameof(ColorimeterWriteSettingsLabel));
            OnPropertyChanged(nameof(ColorimeterColorSpace));
            OnPropertyChanged(nameof(ColorimeterSecondIlluminant));
            OnPropertyChanged(nameof(ColorimeterSecondObserver));
            OnPropertyChanged(nameof(ColorimeterLanguage));
            OnPropertyChanged(nameof(ColorimeterDeltaE76Tolerance));
            OnPropertyChanged(nameof(ColorimeterCmcTolerance));
            OnPropertyChanged(nameof(ColorimeterDeltaE00Tolerance));
            OnPropertyChanged(nameof(ColorimeterDeltaE94Tolerance));
            OnPropertyChanged(nameof(ColorimeterConfigSummary));
            // The colorimeter operations view model and the colorimeter color properties are
            // refreshed here, between the colorimeter settings notifications and the device and
            // menu labels.
            RefreshColorimeterOperationsViewModel();
            NotifyColorimeterColorProperties();
            OnPropertyChanged(nameof(DeviceInfoLabel));
            OnPropertyChanged(nameof(DeviceModelLabel));
            OnPropertyChanged(nameof(SerialNumberLabel));
            OnPropertyChanged(nameof(LastCalibrationLabel));
            OnPropertyChanged(nameof(DeviceLastCalibrationText));
            OnPropertyChanged(nameof(ProjectExplorerLabel));
            OnPropertyChanged(nameof(ConnectedLabel));
            OnPropertyChanged(nameof(DeviceConnectionLabel));
            OnPropertyChanged(nameof(DevicePickerPlaceholder));
            OnPropertyChanged(nameof(MyDevicesTitle));
            OnPropertyChanged(nameof(RemoteConnectLabel));
            OnPropertyChanged(nameof(RemoteDisconnectLabel));
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(ConnectionHintText));
            // Common device info is rebuilt because its texts are localized too, not only the
            // label properties around it.
            RefreshCommonDeviceInfo();
            OnPropertyChanged(nameof(MenuProjectLabel));
            OnPropertyChanged(nameof(MenuDataLabel));
            OnPropertyChanged(nameof(MenuDeviceLabel));
            OnPropertyChanged(nameof(MenuInputBridgeLabel));
            OnPropertyChanged(nameof(MenuFileLabel));
            OnPropertyChanged(nameof(MenuEditLabel));
            OnPropertyChanged(nameof(MenuAnalysisLabel));
            OnPropertyChanged(nameof(MenuToolsLabel));
            OnPropertyChanged(nameof(MenuHelpLabel));
            OnPropertyChanged(nameof(NewProjectLabel));
            OnPropertyChanged(nameof(RenameCurrentProjectLabel));
            OnPropertyChanged(nameof(DeleteCurrentProjectLabel));
            OnPropertyChanged(nameof(ExportDataLabel));
            OnPropertyChanged(nameof(ExitLabel));
            OnPropertyChanged(nameof(ClearRecordsLabel));
            OnPropertyChanged(nameof(GenerateReportLabel));
            OnPropertyChanged(nameof(SearchDevicesLabel));
            OnPropertyChanged(nameof(RefreshPortsLabel));
            OnPropertyChanged(nameof(ConnectionButtonText));
            OnPropertyChanged(nameof(ReadDeviceInfoActionLabel));
            OnPropertyChanged(nameof(DeviceMaintenanceLabel));
            OnPropertyChanged(nameof(CalibrateLabel));
            OnPropertyChanged(nameof(AboutLabel));
            OnPropertyChanged(nameof(CheckUpdatesLabel));
            OnPropertyChanged(nameof(OpenManualLabel));
            OnPropertyChanged(nameof(UserName));
            OnPropertyChanged(nameof(UserRole));
            OnPropertyChanged(nameof(AuthStatusText));
            OnPropertyChanged(nameof(AccountActionLabel));
            OnPropertyChanged(nameof(SyncNowLabel));
            OnPropertyChanged(nameof(InputBridgeSettingsLabel));
            OnPropertyChanged(nameof(InputBridgeEnabledLabel));
            OnPropertyChanged(nameof(InputBridgeSendCurrentLabel));
            OnPropertyChanged(nameof(InputBridgePauseLabel));
            OnPropertyChanged(nameof(InputBridgeEmergencyStopLabel));
            OnPropertyChanged(nameof(InputBridgeFloatingLabel));
            OnPropertyChanged(nameof(InputBridgeHistoryLabel));
            OnPropertyChanged(nameof(InputBridgeQueueLabel));
            OnPropertyChanged(nameof(MonitoringLabel));
            OnPropertyChanged(nameof(StandardLabel));
            OnPropertyChanged(nameof(MeasureSampleLabel));
            OnPropertyChanged(nameof(Angle20Label));
            OnPropertyChanged(nameof(Angle60Label));
            OnPropertyChanged(nameof(Angle85Label));
            OnPropertyChanged(nameof(TrendLabel));
            OnPropertyChanged(nameof(TrendSubLabel));
            OnPropertyChanged(nameof(QualityLabel));
            OnPropertyChanged(nameof(ToleranceLabel));
            OnPropertyChanged(nameof(ClarityLabel));
            OnPropertyChanged(nameof(HazeLabel));
            OnPropertyChanged(nameof(UniformityLabel));
            OnPropertyChanged(nameof(UltraFineLabel));
            OnPropertyChanged(nameof(LowLabel));
            OnPropertyChanged(nameof(HistoryLabel));
            OnPropertyChanged(nameof(SearchLabel));
            OnPropertyChanged(nameof(IdNameLabel));
            OnPropertyChanged(nameof(TimeLabel));
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(ActionLabel));
            OnPropertyChanged(nameof(PassLabel));
            OnPropertyChanged(nameof(RenameLabel));
            OnPropertyChanged(nameof(DeleteLabel));
            OnPropertyChanged(nameof(ProjectDeletedLabel));
            OnPropertyChanged(nameof(ProjectRenamedLabel));
            OnPropertyChanged(nameof(ConfirmDeleteLabel));
            OnPropertyChanged(nameof(ConfirmDeleteMessageLabel));
            OnPropertyChanged(nameof(YesLabel));
            OnPropertyChanged(nameof(NoLabel));
            OnPropertyChanged(nameof(NewNameLabel));
            OnPropertyChanged(nameof(EnterNewNameLabel));
            OnPropertyChanged(nameof(ToleranceSettingsLabel));
            OnPropertyChanged(nameof(CollectStandardLabel));
            OnPropertyChanged(nameof(EditToleranceLabel));
            // The language button brushes also depend on CurrentLanguage, so they are notified
            // with the text labels to move the highlight to the active language.
            OnPropertyChanged(nameof(ChineseButtonBg));
            OnPropertyChanged(nameof(ChineseButtonFg));
            OnPropertyChanged(nameof(EnglishButtonBg));
            OnPropertyChanged(nameof(EnglishButtonFg));
            // Child view models build their own texts, so each is refreshed after the parent's
            // labels have been notified.
            RefreshGlossDisplayViewModels();
            RefreshColorimeterDeviceViewModel();
            RefreshColorimeterQcViewModel();
            RefreshColorimeterSpectrumViewModel();
            RefreshColorimeterHistoryViewModel();

        }

        /// <summary>
        /// 获取本地化字符串，避免使用资源字典
        /// </summary>
        public string GetLocalizedString(string keyZh, string keyEn)
        {
            // Only an exact "zh" selects the Chinese text; every other value, including "en",
            // "zh-CN" or null, returns the English argument.
            return CurrentLanguage == "zh" ? keyZh : keyEn;
        }


        // 顶部导航栏本地化
        public string WindowTitle => BrandName;
        /// <summary>
        /// WindowTitle forwards to this property, so both show the same bilingual brand text.
        /// </summary>
        public string BrandName => GetLocalizedString("其立仪器智能测量", "Velrotix Smart Measurement");
        public string EditionName => GetLocalizedString("智能测量平台", "Smart Measurement Platform");
        public string ProductSelectorLabel => GetLocalizedString("产品", "Product");

        // 启动提示条本地化
        public string StartupTitle => GetLocalizedString("连接设备", "Connect Device");
        public string StartupSubtitle => GetLocalizedString(
            "选择设备后点击连接，系统会自动进入对应测量页面。",
            "Select a device and connect. The matching workspace opens automatically.");
        /// <summary>
        /// The startup banner status reuses the connection status and hint texts, so both pairs
        /// change together.
        /// </summary>
        public string StartupStatusTitle => ConnectionStatusText;
        public string StartupStatusDetail => ConnectionHintText;

        // 测量工作区本地化文案
        public string ColorimeterWorkspaceTitle => GetLocalizedString("色差仪工作区", "Colorimeter Workspace");
        /// <summary>
        /// The colorimeter workspace texts are fixed bilingual descriptions and change only with
        /// the language.
        /// </summary>
        public string ColorimeterWorkspaceSubtitle => GetLocalizedString(
            "已接入 USB 串口协议基础闭环，可读取设备信息、执行白黑校准，并触发标准样/样品测量。",
            "The USB protocol loop is wired for device info, white/black calibration, and standard/sample measurement.");
        public string ColorimeterWorkspaceStatus => GetLocalizedString("色差仪 USB 协议已接入", "Colorimeter USB protocol ready");
        public string ColorimeterWorkspaceNextStep => GetLocalizedString(
            "已支持 C0 设备信息、C4 测标准样/样品、CA 白黑校准；C5/C6/C7 工厂能力将在后续阶段逐步加入。",
            "C0 device info, C4 standard/sample measurement, and CA calibration are wired. C5/C6/C7 factory tools will follow later.");

        
        // 设备信息本地化
        public string DeviceInfoLabel => GetLocalizedString("设备信息", "Instrument Info");
        public string DeviceModelLabel => GetLocalizedString("设备型号", "Model");
        public string SerialNumberLabel => GetLocalizedString("序列号", "S/N");
        public string LastCalibrationLabel => GetLocalizedString("上次校准", "Last Cal");

        // 项目浏览器本地化
        public string ProjectExplorerLabel => GetLocalizedString("项目浏览器", "Project Explorer");
        public string ConnectedLabel => GetLocalizedString("已连接", "Connected");

        // 顶部菜单本地化
        public string MenuProjectLabel => GetLocalizedString("项目", "Project");
        public string MenuDataLabel => GetLocalizedString("数据", "Data");
        public string MenuDeviceLabel => GetLocalizedString("设备", "Device");
        public string MenuInputBridgeLabel => GetLocalizedString("智能输入桥", "Input Bridge");
        public string MenuFileLabel => GetLocalizedString("文件", "File");
        public string MenuEditLabel => GetLocalizedString("编辑", "Edit");
        public string MenuAnalysisLabel => GetLocalizedString("分析", "Analysis");
        public string MenuToolsLabel => GetLocalizedString("工具", "Tools");
        public string MenuHelpLabel => GetLocalizedString("帮助", "Help");

        // 菜单项本地化
        public string NewProjectLabel => GetLocalizedString("新建项目", "New Project");
        public string RenameCurrentProjectLabel => GetLocalizedString("重命名当前项目", "Rename Current Project");
        public string DeleteCurrentProjectLabel => GetLocalizedString("删除当前项目", "Delete Current Project");
        public string ExportDataLabel => GetLocalizedString("导出数据 (CSV)", "Export (CSV)");
        public string ExitLabel => GetLocalizedString("退出系统", "Exit");
        public string ClearRecordsLabel => GetLocalizedString("清空当前项目记录", "Clear All Records");
        public string GenerateReportLabel => GetLocalizedString("生成质检报告", "Generate QC Report");
        public string SearchDevicesLabel => GetLocalizedString("搜索设备", "Search Devices");
        public string ReadDeviceInfoActionLabel => GetLocalizedString("读取设备信息", "Read Device Info");
        public string DeviceMaintenanceLabel => GetLocalizedString("设备维护", "Device Maintenance");
        public string CalibrateLabel => GetLocalizedString("标准板定标值...", "Standard Tile Value...");
        public string InputBridgeSettingsLabel => GetLocalizedString("智能输入桥设置", "Smart Input Bridge");
        public string InputBridgeEnabledLabel => GetLocalizedString("启用智能输入桥", "Enable Input Bridge");
        public string InputBridgeSendCurrentLabel => GetLocalizedString("发送当前数据", "Send Current Data");
        public string InputBridgePauseLabel => GetLocalizedString("暂停/继续", "Pause/Resume");
        public string InputBridgeEmergencyStopLabel => GetLocalizedString("紧急停止", "Emergency Stop");
        public string InputBridgeFloatingLabel => GetLocalizedString("显示输入桥悬浮窗", "Show Input Bridge Panel");
        public string InputBridgeHistoryLabel => GetLocalizedString("输入桥历史记录", "Input Bridge History");
        public string InputBridgeQueueLabel => GetLocalizedString("输入桥批量队列", "Input Bridge Queue");
        public string AboutLabel => GetLocalizedString("关于软件", "About Software");
        public string CheckUpdatesLabel => GetLocalizedString("检查更新", "Check for Updates");
        public string OpenManualLabel => GetLocalizedString("使用说明书", "User Manual");
        /// <summary>
        /// Without a signed-in user this shows a sign-in prompt; otherwise it shows DisplayName,
        /// falling back to Email when DisplayName is null or whitespace.
        /// </summary>
        public string UserName => CurrentUser == null
            ? GetLocalizedString("登录账号", "Sign in")
            : string.IsNullOrWhiteSpace(CurrentUser.DisplayName)
                ? CurrentUser.Email
                : CurrentUser.DisplayName;
        public string UserRole
        {
            get
            {
                // A signed-out user sees only the auth status text.
                if (CurrentUser is null)
                    return AuthStatusText;

                // Without a recorded sync time the auth status is shown; otherwise the time is
                // formatted as hours and minutes, for example 14:05 giving "Synced 14:05" in
                // English.
                var syncText = LastSyncedAt is null
                    ? AuthStatusText
                    : GetLocalizedString($"上次同步 {LastSyncedAt:HH:mm}", $"Synced {LastSyncedAt:HH:mm}");
                // CompanyName is used unless it is blank, in which case Email is used, and it is
                // joined to the sync text with a middle dot, for example "Email · Synced 14:05".
                return $"{(string.IsNullOrWhiteSpace(CurrentUser.CompanyName) ? CurrentUser.Email : CurrentUser.CompanyName)} · {syncText}";
            }
        }

        // 左侧面板本地化
        public string MonitoringLabel => GetLocalizedString("实时监测已开启", "Real-time Monitoring Active");
        /// <summary>
        /// Left panel labels for gloss monitoring, the standard and the tolerance actions.
        /// </summary>
        public string StandardLabel => GetLocalizedString("标准品", "Std");
        public string ToleranceSettingsLabel => GetLocalizedString("容差设置", "Tolerance");
        public string CollectStandardLabel => GetLocalizedString("采集标样", "Capture Std");
        public string EditToleranceLabel => GetLocalizedString("编辑容差", "Edit Tol");

        /// <summary>
        /// The three gloss angle labels pair each angle with its gloss range: 20° high gloss, 60°
        /// universal and 85° matte.
        /// </summary>
        public string MeasureSampleLabel => GetLocalizedString("测量样品", "Measure Sample");
        public string Angle20Label => GetLocalizedString("20° 高光泽", "20° High Gloss");
        public string Angle60Label => GetLocalizedString("60° 通用型", "60° Universal");
        public string Angle85Label => GetLocalizedString("85° 哑光型", "85° Matte");

        // 中部图表本地化
        public string TrendLabel => GetLocalizedString("光泽趋势分析", "Gloss Trend Analysis");
        public string TrendSubLabel => GetLocalizedString("表面反射持续追踪", "Continuous surface reflection tracking");

        // 质量评估本地化
        public string QualityLabel => GetLocalizedString("质量评估", "Quality Assessment");
        public string ToleranceLabel => GetLocalizedString("容差匹配度", "Tolerance Match");
        public string ClarityLabel => GetLocalizedString("反射清晰度", "Reflection Clarity");
        public string HazeLabel => GetLocalizedString("雾影因子", "Haze Factor");
        public string UniformityLabel => GetLocalizedString("均匀性", "Sample Uniformity");
        public string UltraFineLabel => GetLocalizedString("极佳", "Ultra-Fine");
        public string LowLabel => GetLocalizedString("低", "Low");

        // 历史记录表格本地化
        public string HistoryLabel => GetLocalizedString("历史记录", "Historical Records");
        public string SearchLabel => GetLocalizedString("搜索记录...", "Search records...");
        public string IdNameLabel => GetLocalizedString("记录名称", "ID & Name");
        public string TimeLabel => GetLocalizedString("时间", "Timestamp");
        public string StatusLabel => GetLocalizedString("状态", "Status");
        public string ActionLabel => GetLocalizedString("操作", "Action");
        public string PassLabel => GetLocalizedString("合格", "PASS");

        // 删除/重命名功能本地化
        public string RenameLabel => GetLocalizedString("重命名", "Rename");
        public string DeleteLabel => GetLocalizedString("删除", "Delete");
        public string ProjectDeletedLabel => GetLocalizedString("项目已删除", "Project deleted");
        public string ProjectRenamedLabel => GetLocalizedString("项目已重命名", "Project renamed");
        public string ConfirmDeleteLabel => GetLocalizedString("确认删除", "Confirm Delete");
        public string ConfirmDeleteMessageLabel => GetLocalizedString("确定要删除此项目吗？", "Are you sure you want to delete this project?");
        public string YesLabel => GetLocalizedString("是", "Yes");
        public string NoLabel => GetLocalizedString("否", "No");
        public string NewNameLabel => GetLocalizedString("新名称", "New Name");
        public string EnterNewNameLabel => GetLocalizedString("请输入新名称", "Please enter a new name");

        // 日期格式本地化
        public string CurrentDate
        {
            get
            {
                // DateTime.Now is read on every get, so the value is current whenever a binding
                // reads it.
                var now = DateTime.Now;
                if (CurrentLanguage == "zh")
                {
                    // The Chinese form is built by hand as month and day followed by the weekday
                    // name from the zh-CN culture.
                    return $"{now.Month}月{now.Day}日 {now.ToString("dddd", new System.Globalization.CultureInfo("zh-CN"))}";
                }
                // Any language other than "zh" gets the en-US "MMM d" form, for example "Mar 5".
                return now.ToString("MMM d", new System.Globalization.CultureInfo("en-US"));
            }
        }

        // 语言按钮样式
        public Brush ChineseButtonBg => CurrentLanguage == "zh"
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"))
            : new SolidColorBrush(Colors.Transparent);

        /// <summary>
        /// The active language button gets a blue foreground and the inactive one gray; a new brush
        /// is created on every read.
        /// </summary>
        public Brush ChineseButtonFg => CurrentLanguage == "zh"
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

        /// <summary>
        /// The English buttons compare with "en" exactly, so when CurrentLanguage is neither "zh"
        /// nor "en" both buttons show as inactive while GetLocalizedString still returns English.
        /// </summary>
        public Brush EnglishButtonBg => CurrentLanguage == "en"
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"))
            : new SolidColorBrush(Colors.Transparent);

        public Brush EnglishButtonFg => CurrentLanguage == "en"
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

        #endregion

        /// <summary>
        /// Initial chart setup is the same as a normal refresh.
        /// </summary>
        private void InitializeChartData()
        {
            UpdateChartData();
        }

        /// <summary>
        /// The trend chart is rebuilt from Measurements and the three angle visibility flags first,
        /// so the series, labels and Y axis bounds notified afterwards read the new values; the
        /// gloss trend quality view model is refreshed last.
        /// </summary>
        private void UpdateChartData()
        {
            _trendChart.Refresh(
                Measurements,
                Is20Visible,
                Is60Visible,
                Is85Visible);
            OnPropertyChanged(nameof(TrendValues20));
            OnPropertyChanged(nameof(TrendValues60));
            OnPropertyChanged(nameof(TrendValues85));
            OnPropertyChanged(nameof(Labels));
            OnPropertyChanged(nameof(ChartYAxisMinValue));
            OnPropertyChanged(nameof(ChartYAxisMaxValue));
            RefreshGlossTrendQualityViewModel();
        }

        #region Colorimeter Commands

        /// <summary>
        /// Bound device info read: it always goes to the local device with localized progress text,
        /// unlike RequestColorimeterDeviceInfoAsync, which returns the success flag and uses fixed
        /// English text.
        /// </summary>
        [RelayCommand]
        public async Task ReadColorimeterDeviceInfoAsync()
        {
            await SendColorimeterCommandAsync(
                _deviceConnectionCoordinator.BuildColorimeterReadDeviceInfoCommand(),
                GetLocalizedString("读取色差仪设备信息", "Reading colorimeter device info"));
        }

        [RelayCommand]
        public async Task WriteColorimeterSettingsAsync()
        {
            // Color space, primary illuminant, observer and delta formula are turned into device
            // codes from their displayed labels, while the second illuminant, second observer and
            // language are sent from their stored codes; the four tolerances are passed unchanged.
            var settings = new ColorimeterSettingsPayload
            {
                ColorSpaceCode = ColorimeterColorSpaceCodeFromLabel(ColorimeterColorSpace),
                LightTypeCode = ColorimeterIlluminantCodeFromLabel(ColorimeterIlluminant),
                ObserverCode = ColorimeterObserverCodeFromLabel(ColorimeterObserver),
                SecondLightTypeCode = _colorimeterSecondIlluminantCode,
                SecondObserverCode = _colorimeterSecondObserverCode,
                DeltaFormulaCode = ColorimeterFormulaCodeFromLabel(ColorimeterFormula),
                LanguageCode = _colorimeterLanguageCode,
                DeltaE76Tolerance = ColorimeterDeltaE76Tolerance,
                CmcTolerance = ColorimeterCmcTolerance,
                DeltaE00Tolerance = ColorimeterDeltaE00Tolerance,
                DeltaE94Tolerance = ColorimeterDeltaE94Tolerance
            };

            // The progress text includes ColorimeterConfigSummary, so the log shows the settings
            // as the user sees them.
            await SendColorimeterCommandAsync(
                _deviceConnectionCoordinator.BuildColorimeterWriteSettingsCommand(settings),
                GetLocalizedString(
                    $"写入色差仪设置：{ColorimeterConfigSummary}",
                    $"Writing colorimeter settings: {ColorimeterConfigSummary}"));
        }

        /// <summary>
        /// The four command wrappers below discard the success flag returned by the request methods
        /// they call.
        /// </summary>
        [RelayCommand]
        public async Task WhiteCalibrateColorimeterAsync()
        {
            await RequestColorimeterWhiteCalibrationAsync();
        }

        [RelayCommand]
        public async Task BlackCalibrateColorimeterAsync()
        {
            await RequestColorimeterBlackCalibrationAsync();
        }

        [RelayCommand]
        public async Task MeasureColorimeterStandardAsync()
        {
            await RequestColorimeterStandardMeasureAsync();
        }

        [RelayCommand]
        public async Task MeasureColorimeterSampleAsync()
        {
            await RequestColorimeterSampleMeasureAsync();
        }

        /// <summary>
        /// Returns whether the service reported a successful send; this path has no remote branch.
        /// </summary>
        public Task<bool> RequestColorimeterDeviceInfoAsync()
        {
            return SendColorimeterCommandAsync(
                _deviceConnectionCoordinator.BuildColorimeterReadDeviceInfoCommand(),
                "Reading colorimeter device info");
        }

        /// <summary>
        /// With a remote session connected the request is sent as the "white_calibration" business
        /// command, except while a remote gateway command is being executed, when it goes to the
        /// local device through the coordinator's frame.
        /// </summary>
        public Task<bool> RequestColorimeterWhiteCalibrationAsync()
        {
            if (IsRemoteSessionConnected && !_isExecutingRemoteGatewayCommand)
            {
                return SendRemoteBusinessCommandAsync("white_calibration");
            }

            return SendColorimeterCommandAsync(
                _deviceConnectionCoordinator.BuildColorimeterWhiteCalibrationCommand(),
                "Sending white calibration");
        }

        /// <summary>
        /// Same routing as white calibration, using the "black_calibration" business command
        /// remotely.
        /// </summary>
        public Task<bool> RequestColorimeterBlackCalibrationAsync()
        {
            if (IsRemoteSessionConnected && !_isExecutingRemoteGatewayCommand)
            {
                return SendRemoteBusinessCommandAsync("black_calibration");
            }

            return SendColorimeterCommandAsync(
                _deviceConnectionCoordinator.BuildColorimeterBlackCalibrationCommand(),
                "Sending black calibration");
        }

        /// <summary>
        /// Same routing as white calibration, using the "measure_standard" business command
        /// remotely.
        /// </summary>
        public Task<bool> RequestColorimeterStandardMeasureAsync()
        {
            if (IsRemoteSessionConnected && !_isExecutingRemoteGatewayCommand)
            {
                return SendRemoteBusinessCommandAsync("measure_standard");
            }

            return SendColorimeterCommandAsync(
                _deviceConnectionCoordinator.BuildColorimeterStandardMeasureCommand(),
                "Measuring color standard");
        }

        /// <summary>
        /// Same routing as white calibration, using the "measure_sample" business command remotely.
        /// </summary>
        public Task<bool> RequestColorimeterSampleMeasureAsync()
        {
            if (IsRemoteSessionConnected && !_isExecutingRemoteGatewayCommand)
            {
                return SendRemoteBusinessCommandAsync("measure_sample");
            }

            return SendColorimeterCommandAsync(
                _deviceConnectionCoordinator.BuildColorimeterSampleMeasureCommand(),
                "Measuring color sample");
        }

        /// <summary>
        /// Starts a new measurement for an existing history item and returns whether the request
        /// started.
        /// </summary>
        public async Task<bool> RequestColorimeterRetestAsync(ColorimeterMeasurementItem measurement)
        {
            // Items not in ColorimeterMeasurements are rejected with a localized error and no
            // pending retest is recorded.
            if (!ColorimeterMeasurements.Contains(measurement))
            {
                LastConnectionError = GetLocalizedString("请选择一条色差历史记录", "Select a color history record");
                return false;
            }

            // The item is stored as pending before the request goes out; if the request fails to
            // start it is cleared again, so a failed start never leaves a stale pending retest.
            _pendingColorimeterRetestMeasurement = measurement;
            // A Type of "standard" in any letter case retakes a standard; any other Type,
            // including null, retakes a sample.
            var retestStarted = string.Equals(measurement.Type, "standard", StringComparison.OrdinalIgnoreCase)
                ? await RequestColorimeterStandardMeasureAsync()
                : await RequestColorimeterSampleMeasureAsync();

            if (!retestStarted)
            {
                _pendingColorimeterRetestMeasurement = null;
            }

            return retestStarted;
        }

        /// <summary>
        /// Makes a history item the reference standard; items not in the list or not of type
        /// "standard" (case-insensitive) are ignored without any message.
        /// </summary>
        public void SelectColorimeterStandard(ColorimeterMeasurementItem standard)
        {
            if (!ColorimeterMeasurements.Contains(standard) ||
                !string.Equals(standard.Type, "standard", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The standard's computed color is cached before the difference, spectrum, QC and
            // standard sample views are refreshed; project state is saved and the workspace
            // autosaved only after those refreshes, and color properties are notified last.
            ColorimeterStandardMeasurement = standard;
            _colorimeterStandardColor = ToComputedColor(standard);
            RefreshColorimeterDifference();
            RefreshColorimeterSpectrumBars();
            RefreshCommonQcViewModels();
            RefreshColorimeterStandardSamplesViewModel();
            SaveActiveProjectState();
            AutoSaveWorkspace();
            NotifyColorimeterColorProperties();
        }

        /// <summary>
        /// Thin pass-through that returns the command service's success flag for the given frame
        /// and progress text.
        /// </summary>
        private async Task<bool> SendColorimeterCommandAsync(byte[] frame, string actionText)
        {
            return await _colorimeterCommandService.SendAsync(frame, actionText);
        }

        #endregion
    }
}
