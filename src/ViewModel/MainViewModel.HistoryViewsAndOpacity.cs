/*
 * Covers paging of the measurement history, the refresh methods that copy this view model's state
 * into its child view models, and the reflectance opacity capture flow. RefreshHistoryView pages
 * Measurements through _historyView. It then rebuilds the shared QC history and standards from a
 * snapshot of the active project, filtered to the active product, and raises the pager
 * notifications and command updates. Opacity works in steps. A Begin call arms a black or a white
 * slot, TryApplyReflectanceOpacityCapture stores the next reading's 60° value in that slot and
 * recomputes the ratio, and SaveReflectanceOpacityResult turns a computed result into a
 * measurement. Column settings are copied both ways between the colorimeter history and the common
 * history, and each change is saved to the project state and the workspace.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using 光泽度Pro.Service;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Qc;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Products;
using Microsoft.Win32;
using 光泽度Pro.ViewModel.Common;


namespace 光泽度Pro.ViewModel
{
    public partial class MainViewModel : ObservableObject, IDisposable,
        IRecipient<GlossDataMessage>,
        IRecipient<TransmittanceDataMessage>,
        IRecipient<TransmittanceDeviceInfoMessage>,
        IRecipient<DeviceIdentifiedMessage>
    {
        /// <summary>
        /// An alias of PagedMeasurements. NotifyHistoryPagerProperties raises both names together.
        /// </summary>
        public ObservableCollection<MeasurementItem> FilteredMeasurements => PagedMeasurements;
        public int CurrentHistoryPage => _historyView.CurrentPage;
        /// <summary>
        /// The setter compares the value read back from _historyView, not the value passed in.
        /// Notification and a jump to page 1 happen only when the stored size really changes.
        /// </summary>
        public int HistoryPageSize
        {
            get => _historyView.PageSize;
            set
            {
                int previous = _historyView.PageSize;
                _historyView.PageSize = value;
                if (_historyView.PageSize != previous)
                {
                    OnPropertyChanged(nameof(HistoryPageSize));
                    RefreshHistoryView(resetToFirstPage: true);
                }
            }
        }
        public int TotalHistoryItems => _historyView.TotalItems;
        public int TotalHistoryPages => _historyView.TotalPages;
        public string HistoryPageInfoText
        {
            get
            {
                // The scope word depends on whether SearchText is blank. Example in English:
                // "Search results: 42 · Page 2 / 5".
                string scope = string.IsNullOrWhiteSpace(SearchText) ? GetLocalizedString("全部记录", "All records") : GetLocalizedString("搜索结果", "Search results");
                return GetLocalizedString($"{scope} {TotalHistoryItems} 条 · 第 {CurrentHistoryPage} / {TotalHistoryPages} 页", $"{scope}: {TotalHistoryItems} · Page {CurrentHistoryPage} / {TotalHistoryPages}");
            }
        }
        public bool CanGoPreviousHistoryPage => _historyView.CanGoPreviousPage;
        public bool CanGoNextHistoryPage => _historyView.CanGoNextPage;

        /// <summary>
        /// The page is computed first, then the QC views are rebuilt, and the notifications come
        /// last, so bound pager controls read the updated state.
        /// </summary>
        public void RefreshHistoryView(bool resetToFirstPage = false)
        {
            _historyView.Refresh(Measurements, resetToFirstPage);
            RefreshCommonQcViewModels();
            NotifyHistoryPagerProperties();
        }

        /// <summary>
        /// Rebuilds the common history and standards from a snapshot of the active project.
        /// WorkspaceQcProjection produces rows for all products, and the product-key filter keeps
        /// only the active product's rows.
        /// </summary>
        private void RefreshCommonQcViewModels()
        {
            ProductDefinition productDefinition = ProductRegistry.Get(ActiveProductKind);
            string productKey = productDefinition.Key;
            ProjectData snapshot = CreateActiveProjectDataSnapshot();
            List<StandardSampleData> standards = WorkspaceQcProjection.ToStandardSamples(snapshot, snapshot.LastDevice)
                .Where(item => item.ProductKind == productKey)
                .ToList();
            List<MeasurementRecordData> records = WorkspaceQcProjection.ToMeasurementRecords(snapshot, snapshot.LastDevice)
                .Where(item => item.ProductKind == productKey)
                .ToList();
            // The selected standard comes from the colorimeter standard or the gloss standard,
            // depending on the product. It is null when none is chosen.
            string selectedStandardId = ActiveProductKind == ProductKind.Colorimeter
                ? ColorimeterStandardMeasurement?.Id
                : StandardMeasurement?.Id;
            // Without an active project the state is null, and the colorimeter column setup falls
            // back to ColorimeterHistory's current settings.
            ProjectRuntimeState state = ActiveProject == null ? null : GetOrCreateProjectState(ActiveProject);

            // Presets are cleared on every refresh, so the colorimeter presets and extra columns
            // are added again only while the colorimeter is active.
            CommonMeasurementHistory.ClearColumnPresets();
            CommonMeasurementHistory.SetSchema(productDefinition.FieldSchema, CurrentLanguage);
            if (ActiveProductKind == ProductKind.Colorimeter)
            {
                // The supplemental columns and presets must exist before Load, so the records load
                // into the final column layout.
                ConfigureColorimeterCommonHistoryColumns(state);
            }
            CommonMeasurementHistory.Load(records);
            CommonStandardSamples.SetSchema(productDefinition.FieldSchema, CurrentLanguage);
            CommonStandardSamples.Load(standards, selectedStandardId);

            // Raised with a string literal, because CommonQcWorkspace is a get-only property
            // holding the same instance.
            OnPropertyChanged("CommonQcWorkspace");
            OnPropertyChanged(nameof(CommonMeasurementHistory));
            OnPropertyChanged(nameof(CommonStandardSamples));
        }

        /// <summary>
        /// Adds the retest column and the illuminant, observer and formula columns, installs the
        /// colorimeter presets, then applies the saved or current column choices.
        /// </summary>
        private void ConfigureColorimeterCommonHistoryColumns(ProjectRuntimeState state)
        {
            CommonMeasurementHistory.AddSupplementalColumn("retest", "重测", "", -10, "text", "", "meta", false, false, false);
            CommonMeasurementHistory.AddSupplementalColumn("illuminant", "光源", "", 82, "text", "", "condition", false, false, false);
            CommonMeasurementHistory.AddSupplementalColumn("observer", "观察者", "", 84, "text", "", "condition", false, false, false);
            CommonMeasurementHistory.AddSupplementalColumn("formula", "公式", "", 86, "text", "", "condition", false, false, false);
            CommonMeasurementHistory.ConfigureColumnPresets(
                ColorimeterCommonHistoryPresets,
                ColorimeterCommonHistoryPresetColumns,
                ColorimeterHistoryDefaultPresetKey);

            // Per-project settings are used when the project has any. Otherwise the current
            // colorimeter history columns are used. Both are normalized. With a null state,
            // `state?.ColorimeterHistoryColumns.Count > 0` compares null with 0, which is false,
            // so the snapshot branch is taken.
            IEnumerable<HistoryColumnPreferenceData> settings = state?.ColorimeterHistoryColumns.Count > 0
                ? NormalizeColorimeterHistoryColumnSettings(state.ColorimeterHistoryColumns)
                : NormalizeColorimeterHistoryColumnSettings(ColorimeterHistory.CreateColumnSettingsSnapshot());
            // The preset key falls back to ColorimeterHistory's selection when the state or its
            // saved key is null.
            string presetKey = state?.ColorimeterHistoryColumnPresetKey ?? ColorimeterHistory.SelectedColumnPresetKey;
            CommonMeasurementHistory.ApplyColumnSettings(settings, presetKey);
        }

        /// <summary>
        /// Uses the coordinator's transport kind and port name when it has them. When the
        /// coordinator is null or reports none, it uses the selected port in the picker.
        /// </summary>
        private void RefreshCommonDeviceInfo()
        {
            ProductDefinition product = ProductRegistry.Get(ActiveProductKind);
            DeviceTransportKind? transportKind = null;
            string portName = null;
            if (_deviceConnectionCoordinator != null)
            {
                transportKind = _deviceConnectionCoordinator.TransportKind;
                portName = _deviceConnectionCoordinator.PortName;
            }
            if (!transportKind.HasValue)
            {
                transportKind = SelectedPort?.Kind;
            }
            if (string.IsNullOrWhiteSpace(portName))
            {
                portName = SelectedPort?.PortName;
            }

            // Localization is updated before the product, device and connection texts that it
            // affects.
            CommonDeviceInfo.UpdateLocalization(CurrentLanguage);
            CommonDeviceInfo.UpdateProduct(product, CurrentLanguage);
            CommonDeviceInfo.UpdateDevice(CurrentDevice, Device, DeviceLastCalibrationText, IsConnected);
            CommonDeviceInfo.UpdateConnection(ConnectionStatusText, ConnectionHintText, IsConnected, transportKind, portName);
            // Also refreshes the shell, which in turn refreshes the four product workspaces.
            RefreshShellViewModel();
            OnPropertyChanged(nameof(CommonDeviceInfo));
        }

        /// <summary>
        /// Pushes product state, then connection state, into the shell, then refreshes the product
        /// workspaces.
        /// </summary>
        private void RefreshShellViewModel()
        {
            Shell.UpdateProductState(
                AvailableProducts,
                SelectedProductOption,
                ActiveProductKind,
                CurrentProductDisplayName,
                CurrentProductShortName,
                ProductIdentityDisplayText,
                ProductIdentityHintText);
            Shell.UpdateConnectionState(
                AvailablePorts,
                SelectedPort,
                SelectedBaudRate,
                IsConnected,
                IsConnecting,
                IsScanningDevices,
                HasAvailablePorts,
                CanConnect,
                CanDisconnect,
                CanSearchDevices,
                DeviceConnectionLabel,
                ConnectionButtonText,
                RefreshPortsLabel,
                DevicePickerPlaceholder,
                ConnectionStatusText,
                ConnectionHintText,
                StartupTitle,
                StartupSubtitle,
                StartupStatusTitle,
                StartupStatusDetail,
                DeviceSearchStatus,
                LastConnectionError);
            RefreshProductWorkspaceViewModels();
            OnPropertyChanged(nameof(Shell));
        }

        /// <summary>
        /// Each of the four workspaces gets its own product definition and a flag for whether it is
        /// the active product. For the gloss, reflectance and transmittance workspaces, the
        /// subtitle is the active project's name, or the product's display name when there is no
        /// project.
        /// </summary>
        private void RefreshProductWorkspaceViewModels()
        {
            ProductDefinition glossDefinition = ProductRegistry.Get(ProductKind.Gloss);
            GlossWorkspace.Update(
                glossDefinition,
                CurrentLanguage,
                IsConnected,
                ActiveProductKind == ProductKind.Gloss,
                GlossWorkspaceVisibility,
                GetLocalizedString("光泽度工作区", "Gloss Workspace"),
                ActiveProject?.Name ?? GetProductDisplayName(ProductKind.Gloss),
                MonitoringLabel,
                CurrentStandardSummary);

            ProductDefinition colorimeterDefinition = ProductRegistry.Get(ProductKind.Colorimeter);
            ColorimeterWorkspace.Update(
                colorimeterDefinition,
                CurrentLanguage,
                IsConnected,
                ActiveProductKind == ProductKind.Colorimeter,
                ColorimeterWorkspaceVisibility,
                ColorimeterWorkspaceTitle,
                ColorimeterWorkspaceSubtitle,
                ColorimeterWorkspaceStatus,
                ColorimeterWorkspaceNextStep);

            ProductDefinition reflectanceDefinition = ProductRegistry.Get(ProductKind.Reflectance);
            ReflectanceWorkspace.Update(
                reflectanceDefinition,
                CurrentLanguage,
                IsConnected,
                ActiveProductKind == ProductKind.Reflectance,
                ReflectanceWorkspaceVisibility,
                GetLocalizedString("反射率仪工作区", "Reflectance Workspace"),
                ActiveProject?.Name ?? GetProductDisplayName(ProductKind.Reflectance),
                GetLocalizedString("0/45° 反射率测量", "0/45° reflectance measurement"),
                GetLocalizedString("遮盖力黑/白底采样将在下一阶段接入", "Opacity black/white sampling will be connected next"));

            ProductDefinition transmittanceDefinition = ProductRegistry.Get(ProductKind.Transmittance);
            TransmittanceWorkspace.Update(
                transmittanceDefinition,
                CurrentLanguage,
                IsConnected,
                ActiveProductKind == ProductKind.Transmittance,
                TransmittanceWorkspaceVisibility,
                GetLocalizedString("透光率仪工作区", "Transmittance Workspace"),
                ActiveProject?.Name ?? GetProductDisplayName(ProductKind.Transmittance),
                GetLocalizedString("USB / 蓝牙统一 TGL 协议", "Unified TGL protocol over USB / BLE"),
                TransmittanceStatusText);

            OnPropertyChanged(nameof(GlossWorkspace));
            OnPropertyChanged(nameof(ColorimeterWorkspace));
            OnPropertyChanged(nameof(ReflectanceWorkspace));
            OnPropertyChanged(nameof(TransmittanceWorkspace));
        }

        public void BeginReflectanceOpacityBlackCapture()
        {
            BeginReflectanceOpacityCapture(ReflectanceOpacityCaptureSlot.Black);
        }

        public void BeginReflectanceOpacityWhiteCapture()
        {
            BeginReflectanceOpacityCapture(ReflectanceOpacityCaptureSlot.White);
        }

        /// <summary>
        /// Does nothing when no slot is armed, so no notifications are raised without a change.
        /// </summary>
        public void CancelReflectanceOpacityCapture()
        {
            if (_reflectanceOpacityCaptureSlot == ReflectanceOpacityCaptureSlot.None)
            {
                return;
            }

            _reflectanceOpacityCaptureSlot = ReflectanceOpacityCaptureSlot.None;
            NotifyReflectanceOpacityProperties();
        }

        /// <summary>
        /// Clears the armed slot and the black, white and result values together, so no stale ratio
        /// is left.
        /// </summary>
        public void ResetReflectanceOpacity()
        {
            _reflectanceOpacityCaptureSlot = ReflectanceOpacityCaptureSlot.None;
            _reflectanceOpacityBlackValue = null;
            _reflectanceOpacityWhiteValue = null;
            _reflectanceOpacityResultValue = null;
            NotifyReflectanceOpacityProperties();
        }

        /// <summary>
        /// Does nothing until a result has been computed. The black, result and white values go to
        /// CreateMeasurement, and the current reflectance value is then read back from the new
        /// item's Angle60.
        /// </summary>
        public void SaveReflectanceOpacityResult()
        {
            if (!_reflectanceOpacityResultValue.HasValue)
            {
                return;
            }

            DateTime now = DateTime.Now;
            MeasurementItem item = CreateMeasurement(
                now,
                _reflectanceOpacityBlackValue.GetValueOrDefault(),
                _reflectanceOpacityResultValue.Value,
                _reflectanceOpacityWhiteValue.GetValueOrDefault());
            // Example: a save at 14:32:05 gives the name "OPC_143205".
            item.Name = $"OPC_{now:HHmmss}";
            item.Type = "opacity";
            // The overall status and the three per-angle statuses are set to empty strings for
            // opacity rows.
            item.Status = "";
            item.Status20 = "";
            item.Status60 = "";
            item.Status85 = "";
            LatestMeasurement = item;
            _reflectanceCurrentValue = item.Angle60;
            // The new row goes first in Measurements. The project state is then saved before the
            // workspace autosave.
            Measurements.Insert(0, item);
            NotifyReflectanceOpacityProperties();
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        /// <summary>
        /// Works only for the reflectance product. Any pending V3 measurement is flushed first,
        /// then the slot is armed and the capture target is set to Sample.
        /// </summary>
        private void BeginReflectanceOpacityCapture(ReflectanceOpacityCaptureSlot slot)
        {
            if (ActiveProductKind != ProductKind.Reflectance)
            {
                return;
            }

            FlushPendingV3Measurement();
            _reflectanceOpacityCaptureSlot = slot;
            _pendingCaptureTarget = MeasurementCaptureTarget.Sample;
            NotifyReflectanceOpacityProperties();
        }

        /// <summary>
        /// Returns false, leaving the reading for normal handling, when the product is not
        /// reflectance or no slot is armed. Otherwise it consumes the reading's 60° value.
        /// </summary>
        private bool TryApplyReflectanceOpacityCapture(GlossDataMessage message)
        {
            if (ActiveProductKind != ProductKind.Reflectance || _reflectanceOpacityCaptureSlot == ReflectanceOpacityCaptureSlot.None)
            {
                return false;
            }

            double reflectance = message.Gloss60;
            _reflectanceCurrentValue = reflectance;
            if (_reflectanceOpacityCaptureSlot == ReflectanceOpacityCaptureSlot.Black)
            {
                _reflectanceOpacityBlackValue = reflectance;
            }
            else
            {
                _reflectanceOpacityWhiteValue = reflectance;
            }

            // The slot is disarmed after one reading, so each Begin call captures exactly one
            // value.
            _reflectanceOpacityCaptureSlot = ReflectanceOpacityCaptureSlot.None;
            RecalculateReflectanceOpacity();
            NotifyReflectanceOpacityProperties();
            AutoSaveWorkspace();
            return true;
        }

        /// <summary>
        /// The result is black divided by white, times 100. Example: black 45.0 and white 90.0 give
        /// 50.0. The result is null when either value is missing or when white is within 0.0001 of
        /// zero.
        /// </summary>
        private void RecalculateReflectanceOpacity()
        {
            if (_reflectanceOpacityBlackValue.HasValue &&
                _reflectanceOpacityWhiteValue.HasValue &&
                Math.Abs(_reflectanceOpacityWhiteValue.Value) > 0.0001)
            {
                _reflectanceOpacityResultValue = _reflectanceOpacityBlackValue.Value / _reflectanceOpacityWhiteValue.Value * 100.0;
            }
            else
            {
                _reflectanceOpacityResultValue = null;
            }
        }

        /// <summary>
        /// Raises the text and can-save notifications, then refreshes the workspace view models and
        /// the input-bridge preview, which also show these values.
        /// </summary>
        private void NotifyReflectanceOpacityProperties()
        {
            OnPropertyChanged(nameof(ReflectanceCurrentValueText));
            OnPropertyChanged(nameof(ReflectanceOpacityBlackText));
            OnPropertyChanged(nameof(ReflectanceOpacityWhiteText));
            OnPropertyChanged(nameof(ReflectanceOpacityResultText));
            OnPropertyChanged(nameof(ReflectanceOpacityStatusText));
            OnPropertyChanged(nameof(ReflectanceCanSaveOpacity));
            RefreshProductWorkspaceViewModels();
            InputBridge.RefreshPreview(BuildInputBridgeContext());
        }

        /// <summary>
        /// Formats to one decimal in the current culture, and null gives "--". Example: 45.26 gives
        /// "45.3" in a culture that uses a dot as decimal separator.
        /// </summary>
        private static string FormatReflectanceValue(double? value)
        {
            return value?.ToString("0.0", CultureInfo.CurrentCulture) ?? "--";
        }

        /// <summary>
        /// When no colour difference exists, the three deltas are passed as 0, and the last
        /// argument tells the view that no difference has been computed.
        /// </summary>
        private void RefreshColorimeterQcViewModel()
        {
            ColorimeterQc.Update(
                ColorimeterX,
                ColorimeterY,
                ColorimeterZ,
                ColorimeterStandardSummary,
                ColorimeterSampleSummary,
                ColorimeterLabSummary,
                ColorimeterLchSummary,
                ColorimeterStandardHex,
                ColorimeterHex,
                ColorimeterDeltaSummary,
                ColorimeterStatusText,
                ColorimeterStandardColorBrush,
                ColorimeterSampleColorBrush,
                ColorimeterStatusBrush,
                ColorimeterConfigSummary,
                ColorimeterToleranceLabel,
                _colorimeterDifference?.DeltaL ?? 0,
                _colorimeterDifference?.DeltaA ?? 0,
                _colorimeterDifference?.DeltaB ?? 0,
                ColorimeterTolerance,
                _colorimeterDifference != null);
            OnPropertyChanged(nameof(ColorimeterQc));
        }

        private void RefreshColorimeterOperationsViewModel()
        {
            ColorimeterOperations.Update(
                ColorimeterColorSpaceOptions,
                ColorimeterIlluminantOptions,
                ColorimeterObserverOptions,
                ColorimeterFormulaOptions,
                ColorimeterLanguageOptions,
                ColorimeterColorSpace,
                ColorimeterIlluminant,
                ColorimeterObserver,
                ColorimeterSecondIlluminant,
                ColorimeterSecondObserver,
                ColorimeterFormula,
                ColorimeterLanguage,
                ColorimeterDeltaE76Tolerance,
                ColorimeterCmcTolerance,
                ColorimeterDeltaE00Tolerance,
                ColorimeterDeltaE94Tolerance,
                ColorimeterReadDeviceInfoLabel,
                ColorimeterWhiteCalibrationLabel,
                ColorimeterBlackCalibrationLabel,
                ColorimeterMeasureStandardLabel,
                ColorimeterMeasureSampleLabel,
                ColorimeterWriteSettingsLabel);
            OnPropertyChanged(nameof(ColorimeterOperations));
        }

        private void RefreshColorimeterDeviceViewModel()
        {
            ColorimeterDevice.Update(
                ColorimeterDeviceInfoSummary,
                ColorimeterLastFrameSummary,
                ColorimeterEventLogs);
            OnPropertyChanged(nameof(ColorimeterDevice));
        }

        private void RefreshGlossMeasurementResultViewModel()
        {
            GlossMeasurementResult.Update(
                LatestMeasurement,
                CurrentStandardSummary,
                LatestOverallStatusText,
                LatestOverallStatusDetail,
                LatestStatus20Text,
                LatestStatus60Text,
                LatestStatus85Text,
                LatestStandard20Text,
                LatestStandard60Text,
                LatestStandard85Text,
                LatestDelta20Text,
                LatestDelta60Text,
                LatestDelta85Text,
                LatestTolerance20Text,
                LatestTolerance60Text,
                LatestTolerance85Text,
                Angle20Label,
                Angle60Label,
                Angle85Label,
                Visibility20,
                Visibility60,
                Visibility85);
            OnPropertyChanged(nameof(GlossMeasurementResult));
        }

        private void RefreshGlossTrendQualityViewModel()
        {
            GlossTrendQuality.Update(
                LatestMeasurement,
                TrendValues20,
                TrendValues60,
                TrendValues85,
                Labels,
                ChartYAxisMinValue,
                ChartYAxisMaxValue,
                Is20Visible,
                Is60Visible,
                Is85Visible,
                Visibility20,
                Visibility60,
                Visibility85,
                TrendLabel,
                TrendSubLabel,
                QualityLabel,
                ToleranceLabel,
                LatestToleranceMatchText,
                LatestOverallStatusText,
                LatestOverallStatusDetail,
                LatestQc20Text,
                LatestQc60Text,
                LatestQc85Text,
                LatestStatus20Text,
                LatestStatus60Text,
                LatestStatus85Text,
                GenerateReportLabel);
            OnPropertyChanged(nameof(GlossTrendQuality));
        }

        private void RefreshGlossDisplayViewModels()
        {
            RefreshGlossMeasurementResultViewModel();
            RefreshGlossTrendQualityViewModel();
        }

        private void RefreshColorimeterSpectrumViewModel()
        {
            ColorimeterSpectrum.Update(
                ColorimeterSpectrumSummary,
                ColorimeterSpectrumBars,
                ColorimeterStandardSpectrumValues,
                ColorimeterSampleSpectrumValues,
                ColorimeterSpectrumLabels,
                IsColorimeterStandardSpectrumVisible,
                IsColorimeterSampleSpectrumVisible);
            OnPropertyChanged(nameof(ColorimeterSpectrum));
        }

        private void RefreshColorimeterHistoryViewModel()
        {
            ColorimeterHistory.Update(ColorimeterMeasurements);
            OnPropertyChanged(nameof(ColorimeterHistory));
        }

        private void RefreshColorimeterStandardSamplesViewModel()
        {
            // Lists only measurements whose Type is "standard", compared without case. The
            // localized message is shown when there are none.
            ColorimeterStandards.Update(
                ColorimeterMeasurements.Where(item => string.Equals(item.Type, "standard", StringComparison.OrdinalIgnoreCase)),
                ColorimeterStandardMeasurement,
                GetLocalizedString("暂无色差仪标准样，请先测标准样", "No color standards yet. Measure a standard first."));
            OnPropertyChanged(nameof(ColorimeterStandards));
        }

        /// <summary>
        /// Copies the child's visibility flags into this view model's fields and raises
        /// notifications, without calling back into the child.
        /// </summary>
        private void ColorimeterSpectrum_VisibilitySelectionChanged(object sender, EventArgs e)
        {
            _isColorimeterStandardSpectrumVisible = ColorimeterSpectrum.IsColorimeterStandardSpectrumVisible;
            _isColorimeterSampleSpectrumVisible = ColorimeterSpectrum.IsColorimeterSampleSpectrumVisible;
            OnPropertyChanged(nameof(IsColorimeterStandardSpectrumVisible));
            OnPropertyChanged(nameof(IsColorimeterSampleSpectrumVisible));
        }

        /// <summary>
        /// Ignored while a workspace is being applied or after disposal, so restoring column
        /// settings does not save them again. The settings are copied to the common history only
        /// while the colorimeter is active, but they are saved in every case.
        /// </summary>
        private void ColorimeterHistory_ColumnSettingsChanged(object sender, EventArgs e)
        {
            if (_isApplyingWorkspace || _disposed)
            {
                return;
            }

            if (ActiveProductKind == ProductKind.Colorimeter)
            {
                CommonMeasurementHistory.ApplyColumnSettings(
                    ColorimeterHistory.CreateColumnSettingsSnapshot(),
                    ColorimeterHistory.SelectedColumnPresetKey);
            }
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        /// <summary>
        /// The reverse copy, from the common history into the colorimeter history, happens only
        /// while the colorimeter is the active product.
        /// </summary>
        private void CommonMeasurementHistory_ColumnSettingsChanged(object sender, EventArgs e)
        {
            if (_isApplyingWorkspace || _disposed || ActiveProductKind != ProductKind.Colorimeter)
            {
                return;
            }

            ColorimeterHistory.ApplyColumnSettings(
                CommonMeasurementHistory.CreateColumnSettingsSnapshot(),
                CommonMeasurementHistory.SelectedColumnPresetKey);
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        /// <summary>
        /// The RelayCommand attribute generates FirstHistoryPageCommand. First and Previous share
        /// one can-execute check, and so do Next and Last.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanGoPreviousHistoryPage))]
        private void FirstHistoryPage()
        {
            _historyView.GoToFirstPage();
            RefreshHistoryView();
        }

        [RelayCommand(CanExecute = nameof(CanGoPreviousHistoryPage))]
        private void PreviousHistoryPage()
        {
            _historyView.GoToPreviousPage();
            RefreshHistoryView();
        }

        [RelayCommand(CanExecute = nameof(CanGoNextHistoryPage))]
        private void NextHistoryPage()
        {
            _historyView.GoToNextPage();
            RefreshHistoryView();
        }

        [RelayCommand(CanExecute = nameof(CanGoNextHistoryPage))]
        private void LastHistoryPage()
        {
            _historyView.GoToLastPage();
            RefreshHistoryView();
        }

        /// <summary>
        /// Besides the property notifications, all four page commands re-check whether they can
        /// run, so the pager buttons enable or disable after each page change.
        /// </summary>
        private void NotifyHistoryPagerProperties()
        {
            OnPropertyChanged(nameof(PagedMeasurements));
            OnPropertyChanged(nameof(FilteredMeasurements));
            OnPropertyChanged(nameof(CurrentHistoryPage));
            OnPropertyChanged(nameof(TotalHistoryItems));
            OnPropertyChanged(nameof(TotalHistoryPages));
            OnPropertyChanged(nameof(HistoryPageInfoText));
            OnPropertyChanged(nameof(CanGoPreviousHistoryPage));
            OnPropertyChanged(nameof(CanGoNextHistoryPage));
            FirstHistoryPageCommand.NotifyCanExecuteChanged();
            PreviousHistoryPageCommand.NotifyCanExecuteChanged();
            NextHistoryPageCommand.NotifyCanExecuteChanged();
            LastHistoryPageCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// The timer is stopped on its first tick, so each restart gives a single refresh. A
        /// changed search always shows page 1.
        /// </summary>
        private void SearchRefreshTimer_Tick(object sender, EventArgs e)
        {
            _searchRefreshTimer.Stop();
            RefreshHistoryView(resetToFirstPage: true);
        }
    }
}
