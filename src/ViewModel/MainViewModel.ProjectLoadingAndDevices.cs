/*
 * Loads the active project's stored state into the main view model's bound properties, keeps event
 * handlers on the project, measurement, standard and colorimeter collections in step so edits
 * refresh history, charts and evaluations and request a workspace auto-save, and drives the
 * account-side device features. Signing in is restored first; only then are the user's bound
 * devices listed, the local device bound, a remote session opened to a bound device, or the local
 * device published through the remote gateway. Handlers are added with += and removed with -=, so
 * each Attach call should be balanced by its Detach on the same collection instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Core.InputBridge.Models;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Model;
using 光泽度Pro.Service;
using Color = System.Windows.Media.Color;

namespace 光泽度Pro.ViewModel
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Two paths: with no active project it installs fresh empty collections and built-in
        /// colorimeter defaults and returns early; otherwise it copies the project's stored state
        /// into the bound properties, repairing out-of-range values. Colorimeter settings are
        /// written to backing fields, which skips the public setters, and the OnPropertyChanged
        /// calls that follow announce them all at once.
        /// </summary>
        private void LoadActiveProjectState()
        {
            var activeProject = ActiveProject;
            if (activeProject == null)
            {
                // New empty collections are assigned instead of clearing the current ones, because
                // the current collections may be a project's stored ones.
                Measurements = new ObservableCollection<MeasurementItem>();
                Standards = new ObservableCollection<MeasurementItem>();
                LatestMeasurement = CreateEmptyMeasurement();
                StandardMeasurement = null;
                ColorimeterMeasurements = new ObservableCollection<ColorimeterMeasurementItem>();
                LatestColorimeterMeasurement = null;
                ColorimeterStandardMeasurement = null;
                _colorimeterStandardColor = null;
                _colorimeterSampleColor = null;
                _colorimeterDifference = null;
                ColorimeterSpectrumBars = new ObservableCollection<ColorimeterSpectrumBarItem>();
                ColorimeterStandardSpectrumValues = new ObservableCollection<double>();
                ColorimeterSampleSpectrumValues = new ObservableCollection<double>();
                // The general tolerance defaults to 1.0, while each formula-specific tolerance
                // defaults to 2.0.
                _colorimeterTolerance = 1.0;
                _colorimeterFormula = "dE*00";
                _colorimeterColorSpace = "CIE-Lab";
                _colorimeterIlluminant = "D65";
                _colorimeterObserver = "10°";
                _colorimeterSecondIlluminantCode = 5;
                _colorimeterSecondObserverCode = 0;
                _colorimeterLanguageCode = 0;
                _colorimeterDeltaE76Tolerance = 2.0;
                _colorimeterCmcTolerance = 2.0;
                _colorimeterDeltaE00Tolerance = 2.0;
                _colorimeterDeltaE94Tolerance = 2.0;
                // Product defaults are applied after the blank settings, so their values are the
                // last ones written.
                InputBridge.ApplySettings(new InputBridgeSettingsData());
                InputBridge.ApplyProductDefaults(ActiveProductKind);
                OnPropertyChanged(nameof(ColorimeterTolerance));
                OnPropertyChanged(nameof(ColorimeterFormula));
                OnPropertyChanged(nameof(ColorimeterColorSpace));
                OnPropertyChanged(nameof(ColorimeterIlluminant));
                OnPropertyChanged(nameof(ColorimeterObserver));
                OnPropertyChanged(nameof(ColorimeterSecondIlluminant));
                OnPropertyChanged(nameof(ColorimeterSecondObserver));
                OnPropertyChanged(nameof(ColorimeterLanguage));
                OnPropertyChanged(nameof(ColorimeterDeltaE76Tolerance));
                OnPropertyChanged(nameof(ColorimeterCmcTolerance));
                OnPropertyChanged(nameof(ColorimeterDeltaE00Tolerance));
                OnPropertyChanged(nameof(ColorimeterDeltaE94Tolerance));
                OnPropertyChanged(nameof(ColorimeterToleranceLabel));
                OnPropertyChanged(nameof(ColorimeterConfigSummary));
                RefreshColorimeterOperationsViewModel();
                NotifyColorimeterColorProperties();
                ColorimeterHistory.ApplyColumnSettings(null, null);
                RefreshCommonQcViewModels();
                // This return skips the gloss tolerances, the standard selection, the input bridge
                // preview and the history page reset done on the project path.
                return;
            }

            // From here on, the bound collections are the project's own stored collections.
            var state = GetOrCreateProjectState(activeProject);
            Measurements = state.Measurements;
            Standards = state.Standards;
            ColorimeterMeasurements = state.ColorimeterMeasurements;
            LatestColorimeterMeasurement = state.LatestColorimeterMeasurement;
            // A stored id wins; only when it is blank is the first item whose Type equals
            // "standard" used. This comparison is case-sensitive, unlike the one in
            // ColorimeterMeasurements_CollectionChanged. A non-blank id that matches nothing gives
            // null, with no further fallback.
            ColorimeterStandardMeasurement = !string.IsNullOrWhiteSpace(state.ColorimeterStandardMeasurementId)
                ? ColorimeterMeasurements.FirstOrDefault(item => item.Id == state.ColorimeterStandardMeasurementId)
                : ColorimeterMeasurements.FirstOrDefault(item => item.Type == "standard");
            // Stored codes are clamped to their ranges: second illuminant 0 to 24, second observer
            // and language 0 to 1. For example, a stored illuminant code of 30 becomes 24 and -1
            // becomes 0.
            _colorimeterFormula = NormalizeColorimeterFormula(state.ColorimeterFormula);
            _colorimeterColorSpace = NormalizeColorimeterColorSpace(state.ColorimeterColorSpace);
            _colorimeterIlluminant = NormalizeColorimeterIlluminant(state.ColorimeterIlluminant);
            _colorimeterObserver = NormalizeColorimeterObserver(state.ColorimeterObserver);
            _colorimeterSecondIlluminantCode = Math.Clamp(state.ColorimeterSecondIlluminantCode, 0, 24);
            _colorimeterSecondObserverCode = Math.Clamp(state.ColorimeterSecondObserverCode, 0, 1);
            _colorimeterLanguageCode = Math.Clamp(state.ColorimeterLanguageCode, 0, 1);
            // Zero or negative stored tolerances become 2.0. For example, 0 becomes 2.0 and 1.5 is
            // kept.
            _colorimeterDeltaE76Tolerance = state.ColorimeterDeltaE76Tolerance <= 0 ? 2.0 : state.ColorimeterDeltaE76Tolerance;
            _colorimeterCmcTolerance = state.ColorimeterCmcTolerance <= 0 ? 2.0 : state.ColorimeterCmcTolerance;
            _colorimeterDeltaE00Tolerance = state.ColorimeterDeltaE00Tolerance <= 0 ? 2.0 : state.ColorimeterDeltaE00Tolerance;
            _colorimeterDeltaE94Tolerance = state.ColorimeterDeltaE94Tolerance <= 0 ? 2.0 : state.ColorimeterDeltaE94Tolerance;
            // Runs only after the formula and the four per-formula tolerances are restored, so any
            // of them it reads already hold this project's values.
            _colorimeterTolerance = GetActiveColorimeterTolerance();
            OnPropertyChanged(nameof(ColorimeterTolerance));
            OnPropertyChanged(nameof(ColorimeterFormula));
            OnPropertyChanged(nameof(ColorimeterColorSpace));
            OnPropertyChanged(nameof(ColorimeterIlluminant));
            OnPropertyChanged(nameof(ColorimeterObserver));
            OnPropertyChanged(nameof(ColorimeterSecondIlluminant));
            OnPropertyChanged(nameof(ColorimeterSecondObserver));
            OnPropertyChanged(nameof(ColorimeterLanguage));
            OnPropertyChanged(nameof(ColorimeterDeltaE76Tolerance));
            OnPropertyChanged(nameof(ColorimeterCmcTolerance));
            OnPropertyChanged(nameof(ColorimeterDeltaE00Tolerance));
            OnPropertyChanged(nameof(ColorimeterDeltaE94Tolerance));
            OnPropertyChanged(nameof(ColorimeterToleranceLabel));
            OnPropertyChanged(nameof(ColorimeterConfigSummary));
            ColorimeterHistory.ApplyColumnSettings(state.ColorimeterHistoryColumns, state.ColorimeterHistoryColumnPresetKey);
            RefreshColorimeterOperationsViewModel();
            // Runs after the standard measurement, the formula and the other settings above are
            // set, so the restore works from this project's values.
            RestoreColorimeterComputedState();
            // Gloss tolerances and the haze factor are copied as stored, with none of the range
            // checks applied to the colorimeter values.
            _tolerance20 = state.Tolerance20;
            _tolerance60 = state.Tolerance60;
            _tolerance85 = state.Tolerance85;
            _hazeFactor = state.HazeFactor;
            OnPropertyChanged(nameof(Tolerance20));
            OnPropertyChanged(nameof(Tolerance60));
            OnPropertyChanged(nameof(Tolerance85));
            OnPropertyChanged(nameof(HazeFactor));
            // A stored id is tried first; if the id is blank, the standard flagged IsSelected is
            // used. Either lookup can miss, and the first standard then serves.
            var standard = !string.IsNullOrWhiteSpace(state.StandardMeasurementId)
                ? Standards.FirstOrDefault(s => s.Id == state.StandardMeasurementId)
                : Standards.FirstOrDefault(s => s.IsSelected);

            if (standard == null)
            {
                // Example: a stored id that no longer exists, with standards [A, B], selects A.
                // With no standards, the result stays null.
                standard = Standards.FirstOrDefault();
            }

            // Reconciles the flags so that at most one standard, the chosen one, is marked
            // selected. Any others left selected from earlier are cleared.
            foreach (var item in Standards)
            {
                item.IsSelected = ReferenceEquals(item, standard);
            }

            StandardMeasurement = standard;

            // The stored latest measurement counts only if it has an id or a timestamp. Otherwise
            // the fallbacks are the first measurement, then the chosen standard, then an empty
            // placeholder. state.LatestMeasurement is read without a null check, so the stored
            // state must always carry one.
            LatestMeasurement = (!string.IsNullOrWhiteSpace(state.LatestMeasurement.Id)
                                 || !string.IsNullOrWhiteSpace(state.LatestMeasurement.Timestamp))
                ? state.LatestMeasurement
                : Measurements.FirstOrDefault() ?? standard ?? CreateEmptyMeasurement();

            // Settings, then product defaults, then a preview built from the context once
            // measurements and standards are in place. The preview needs the two earlier steps
            // done first.
            InputBridge.ApplySettings(state.InputBridgeSettings);
            InputBridge.ApplyProductDefaults(ActiveProductKind);
            InputBridge.RefreshPreview(BuildInputBridgeContext());
            RefreshLatestEvaluation();
            OnPropertyChanged(nameof(CanAddStandard));
            // Switching projects always starts the history view on its first page.
            RefreshHistoryView(resetToFirstPage: true);
        }

        /// <summary>
        /// Every collection and item handler in this class part funnels here, so each edit asks the
        /// coordinator for a save instead of saving directly.
        /// </summary>
        private void AutoSaveWorkspace()
        {
            _workspaceCoordinator.RequestAutoSave();
        }

        /// <summary>
        /// Goes to the coordinator's ForceSave rather than the auto-save request used by the
        /// handlers.
        /// </summary>
        private void ForceSaveWorkspace()
        {
            _workspaceCoordinator.ForceSave();
        }

        /// <summary>
        /// A null collection is ignored. Projects that are already present get item handlers here;
        /// projects added later get them from Projects_CollectionChanged.
        /// </summary>
        private void AttachProjectCollection(ObservableCollection<ProjectItem>? projects)
        {
            if (projects == null)
            {
                return;
            }

            projects.CollectionChanged += Projects_CollectionChanged;
            foreach (var project in projects)
            {
                project.PropertyChanged += Project_PropertyChanged;
            }
        }

        /// <summary>
        /// Mirrors AttachProjectCollection, removing the collection handler and one item handler
        /// from each project still in the collection.
        /// </summary>
        private void DetachProjectCollection(ObservableCollection<ProjectItem>? projects)
        {
            if (projects == null)
            {
                return;
            }

            projects.CollectionChanged -= Projects_CollectionChanged;
            foreach (var project in projects)
            {
                project.PropertyChanged -= Project_PropertyChanged;
            }
        }

        /// <summary>
        /// Removed projects lose their handler and their cached entry in _projectStates, keyed by
        /// Id. Added projects get a handler and go through GetOrCreateProjectState. A Replace
        /// notification fills both lists and passes through both loops. A Reset notification, which
        /// Clear raises, carries no OldItems, so nothing is removed in that case.
        /// </summary>
        private void Projects_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (ProjectItem project in e.OldItems)
                {
                    project.PropertyChanged -= Project_PropertyChanged;
                    _projectStates.Remove(project.Id);
                }
            }

            if (e.NewItems != null)
            {
                foreach (ProjectItem project in e.NewItems)
                {
                    project.PropertyChanged += Project_PropertyChanged;
                    GetOrCreateProjectState(project);
                }
            }

            // Both notifications and an auto-save follow any change to the collection, whatever
            // the action.
            OnPropertyChanged(nameof(Projects));
            OnPropertyChanged(nameof(ActiveProject));
            AutoSaveWorkspace();
        }

        /// <summary>
        /// Only Name, Description and IsActive changes re-announce ActiveProject and save. Changes
        /// to any other project property are ignored here.
        /// </summary>
        private void Project_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(ProjectItem.Name)
                or nameof(ProjectItem.Description)
                or nameof(ProjectItem.IsActive))
            {
                OnPropertyChanged(nameof(ActiveProject));
                AutoSaveWorkspace();
            }
        }

        /// <summary>
        /// A null collection is ignored. Existing items are wired here; later additions are wired
        /// by Measurements_CollectionChanged through AttachChangedMeasurementItems.
        /// </summary>
        private void AttachMeasurementCollection(ObservableCollection<MeasurementItem> measurements)
        {
            if (measurements == null)
            {
                return;
            }

            measurements.CollectionChanged += Measurements_CollectionChanged;
            foreach (var item in measurements)
            {
                item.PropertyChanged += Measurement_PropertyChanged;
            }
        }

        /// <summary>
        /// Removes exactly the handlers that AttachMeasurementCollection added.
        /// </summary>
        private void DetachMeasurementCollection(ObservableCollection<MeasurementItem> measurements)
        {
            if (measurements == null)
            {
                return;
            }

            measurements.CollectionChanged -= Measurements_CollectionChanged;
            foreach (var item in measurements)
            {
                item.PropertyChanged -= Measurement_PropertyChanged;
            }
        }

        /// <summary>
        /// Item handlers are re-wired first, then the chart data and history view are refreshed,
        /// and then a save is requested.
        /// </summary>
        private void Measurements_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            AttachChangedMeasurementItems(e);
            UpdateChartData();
            RefreshHistoryView();
            AutoSaveWorkspace();
        }

        /// <summary>
        /// Standards share Measurement_PropertyChanged with measurements, so editing a standard's
        /// shown fields also refreshes the history view.
        /// </summary>
        private void AttachStandardCollection(ObservableCollection<MeasurementItem> standards)
        {
            if (standards == null)
            {
                return;
            }

            standards.CollectionChanged += Standards_CollectionChanged;
            foreach (var item in standards)
            {
                item.PropertyChanged += Measurement_PropertyChanged;
            }
        }

        /// <summary>
        /// Removes exactly the handlers that AttachStandardCollection added.
        /// </summary>
        private void DetachStandardCollection(ObservableCollection<MeasurementItem> standards)
        {
            if (standards == null)
            {
                return;
            }

            standards.CollectionChanged -= Standards_CollectionChanged;
            foreach (var item in standards)
            {
                item.PropertyChanged -= Measurement_PropertyChanged;
            }
        }

        /// <summary>
        /// Unlike the measurement handler, this handler does not rebuild the chart. It re-announces
        /// whether a standard can be added or exists.
        /// </summary>
        private void Standards_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            AttachChangedMeasurementItems(e);
            OnPropertyChanged(nameof(CanAddStandard));
            OnPropertyChanged(nameof(HasStandardMeasurement));
            AutoSaveWorkspace();
        }

        /// <summary>
        /// Only the collection-level event is observed; property changes on individual colorimeter
        /// items are not subscribed to.
        /// </summary>
        private void AttachColorimeterMeasurementCollection(ObservableCollection<ColorimeterMeasurementItem> measurements)
        {
            if (measurements == null)
            {
                return;
            }

            measurements.CollectionChanged += ColorimeterMeasurements_CollectionChanged;
        }

        private void DetachColorimeterMeasurementCollection(ObservableCollection<ColorimeterMeasurementItem> measurements)
        {
            if (measurements == null)
            {
                return;
            }

            measurements.CollectionChanged -= ColorimeterMeasurements_CollectionChanged;
        }

        /// <summary>
        /// Keeps the colorimeter standard valid. If it was removed or its Type is no longer
        /// "standard" (case-insensitive), it is replaced by the first remaining standard, or null,
        /// and its computed color is rebuilt. If there was none, the first standard that appears is
        /// adopted. Example: the standard is removed and an item typed "Standard" remains, so that
        /// item becomes the standard and the difference and spectrum are recomputed.
        /// </summary>
        private void ColorimeterMeasurements_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (ColorimeterStandardMeasurement != null
                && (!ColorimeterMeasurements.Contains(ColorimeterStandardMeasurement)
                    || !string.Equals(ColorimeterStandardMeasurement.Type, "standard", StringComparison.OrdinalIgnoreCase)))
            {
                ColorimeterStandardMeasurement = ColorimeterMeasurements.FirstOrDefault(item => string.Equals(item.Type, "standard", StringComparison.OrdinalIgnoreCase));
                _colorimeterStandardColor = ColorimeterStandardMeasurement == null ? null : ToComputedColor(ColorimeterStandardMeasurement);
                RefreshColorimeterDifference();
                RefreshColorimeterSpectrumBars();
                NotifyColorimeterColorProperties();
            }
            else if (ColorimeterStandardMeasurement == null)
            {
                var standard = ColorimeterMeasurements.FirstOrDefault(item => string.Equals(item.Type, "standard", StringComparison.OrdinalIgnoreCase));
                if (standard != null)
                {
                    ColorimeterStandardMeasurement = standard;
                    _colorimeterStandardColor = ToComputedColor(standard);
                    RefreshColorimeterDifference();
                    RefreshColorimeterSpectrumBars();
                    NotifyColorimeterColorProperties();
                }
            }

            // These refreshes run for every collection change, whether or not the standard
            // changed.
            RefreshColorimeterHistoryViewModel();
            RefreshColorimeterStandardSamplesViewModel();
            OnPropertyChanged(nameof(HasColorimeterMeasurements));
        }

        /// <summary>
        /// Shared by the measurement and standard handlers; it moves Measurement_PropertyChanged
        /// from removed items onto added ones.
        /// </summary>
        private void AttachChangedMeasurementItems(NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (MeasurementItem item in e.OldItems)
                {
                    item.PropertyChanged -= Measurement_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (MeasurementItem item in e.NewItems)
                {
                    item.PropertyChanged += Measurement_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// The history view is refreshed only for the four fields it displays. Evaluation
        /// properties are re-announced only when the sender is the latest or the standard
        /// measurement. Any property change, listed or not, requests an auto-save.
        /// </summary>
        private void Measurement_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(MeasurementItem.Name)
                or nameof(MeasurementItem.Timestamp)
                or nameof(MeasurementItem.Type)
                or nameof(MeasurementItem.Status))
            {
                RefreshHistoryView();
            }

            if (ReferenceEquals(sender, LatestMeasurement) || ReferenceEquals(sender, StandardMeasurement))
            {
                NotifyLatestEvaluationProperties();
            }

            AutoSaveWorkspace();
        }

        /// <summary>
        /// The restored session is applied through the application dispatcher, which sets the user,
        /// the auth status and the binding state together. Devices are loaded only when a session
        /// came back.
        /// </summary>
        private async Task RestoreAuthSessionAsync()
        {
            var session = await _authService.RestoreSessionAsync();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CurrentUser = session;
                AuthStatus = session == null ? AuthStatus.SignedOut : AuthStatus.SignedIn;
                NotifyDeviceBindingStateChanged();
            });
            if (session != null)
            {
                await LoadMyDevicesAsync();
            }
        }

        /// <summary>
        /// Without a user it only sets a message. On a failed call the device list is left
        /// untouched and the service message is shown. The finally block clears the loading flag on
        /// every path after it is set, including the early return and any exception.
        /// </summary>
        [RelayCommand]
        public async Task LoadMyDevicesAsync()
        {
            if (CurrentUser == null)
            {
                RemoteDeviceStatusMessage = GetLocalizedString("请先登录后查看我的设备", "Sign in to view your devices");
                NotifyDeviceBindingStateChanged();
                return;
            }

            IsLoadingMyDevices = true;
            RemoteDeviceStatusMessage = GetLocalizedString("正在刷新我的设备...", "Refreshing my devices...");
            try
            {
                var result = await _deviceBindingService.GetMyDevicesAsync(CurrentUser);
                if (!result.IsSuccess || result.Value == null)
                {
                    RemoteDeviceStatusMessage = result.Message;
                    return;
                }

                // The list is cleared and refilled in place rather than replaced, so bindings to
                // MyDevices stay attached.
                MyDevices.Clear();
                foreach (var device in result.Value)
                {
                    MyDevices.Add(device);
                }

                // An existing selection is kept. Otherwise the first online device is chosen, then
                // the first device. Example: [A offline, B online] selects B.
                if (SelectedRemoteDevice == null)
                {
                    SelectedRemoteDevice = MyDevices.FirstOrDefault(item => item.IsOnline) ?? MyDevices.FirstOrDefault();
                }

                RemoteDeviceStatusMessage = MyDevices.Count == 0
                    ? GetLocalizedString("暂无绑定设备", "No bound devices")
                    : GetLocalizedString($"已加载 {MyDevices.Count} 台设备", $"Loaded {MyDevices.Count} devices");
            }
            finally
            {
                IsLoadingMyDevices = false;
            }
        }

        /// <summary>
        /// Needs a signed-in user and a bindable identity from CreateCurrentDeviceBindingRequest. A
        /// failure message is also copied to LastConnectionError. On success the device is merged
        /// into MyDevices and selected.
        /// </summary>
        [RelayCommand]
        public async Task BindCurrentDeviceAsync()
        {
            if (CurrentUser == null)
            {
                RemoteDeviceStatusMessage = GetLocalizedString("请先登录后绑定设备", "Sign in before binding a device");
                return;
            }

            var request = CreateCurrentDeviceBindingRequest();
            if (request == null)
            {
                RemoteDeviceStatusMessage = GetLocalizedString("当前设备缺少可绑定的设备标识", "The current device has no bindable identity");
                return;
            }

            IsBindingCurrentDevice = true;
            RemoteDeviceStatusMessage = GetLocalizedString("正在绑定当前设备...", "Binding current device...");
            try
            {
                var result = await _deviceBindingService.BindDeviceAsync(CurrentUser, request);
                if (!result.IsSuccess || result.Value == null)
                {
                    RemoteDeviceStatusMessage = result.Message;
                    LastConnectionError = result.Message;
                    return;
                }

                UpsertBoundDevice(result.Value);
                SelectedRemoteDevice = result.Value;
                RemoteDeviceStatusMessage = GetLocalizedString("当前设备已绑定到账号", "Current device is bound to this account");
            }
            finally
            {
                IsBindingCurrentDevice = false;
            }
        }

        /// <summary>
        /// Checks run in order: a selection, then the online state, then a role other than Viewer,
        /// then the user. The first check that fails sets its message and stops.
        /// </summary>
        [RelayCommand]
        public async Task ConnectRemoteDeviceAsync()
        {
            if (SelectedRemoteDevice == null)
            {
                RemoteDeviceStatusMessage = GetLocalizedString("请选择远程设备", "Select a remote device");
                return;
            }

            if (!SelectedRemoteDevice.IsOnline)
            {
                RemoteDeviceStatusMessage = GetLocalizedString("该设备当前离线，无法远程连接", "This device is offline");
                return;
            }

            if (SelectedRemoteDevice.Role == DeviceBindingRole.Viewer)
            {
                RemoteDeviceStatusMessage = GetLocalizedString("当前账号只有查看权限，不能远程控制", "This account can only view the device");
                return;
            }

            if (CurrentUser == null)
            {
                RemoteDeviceStatusMessage = GetLocalizedString("请先登录后远程连接设备", "Sign in before remote connection");
                return;
            }

            IsRemoteSessionConnecting = true;
            RemoteDeviceStatusMessage = GetLocalizedString("正在建立远程设备会话...", "Opening remote device session...");
            try
            {
                var connected = await _remoteDeviceClientService.ConnectAsync(
                    CurrentUser,
                    SelectedRemoteDevice,
                    _cloudEndpointConfig.ResolveDeviceWebSocketUrl());
                IsRemoteSessionConnected = connected;
                if (connected)
                {
                    // The product is switched when the remote device reports a different kind, so
                    // the views match the remote device before the device fields are filled in.
                    var productKind = ProductRegistry.FromKey(SelectedRemoteDevice.ProductKind);
                    if (productKind != ActiveProductKind)
                    {
                        SetActiveProduct(productKind, true);
                    }
                    IsConnected = true;
                    Device.IsConnected = true;
                    Device.Name = SelectedRemoteDevice.DisplayName;
                    // A blank model name falls back to the product's display name, and a blank
                    // serial number falls back to the device id.
                    Device.Model = string.IsNullOrWhiteSpace(SelectedRemoteDevice.ModelName)
                        ? GetProductDisplayName(productKind)
                        : SelectedRemoteDevice.ModelName;
                    Device.SerialNumber = string.IsNullOrWhiteSpace(SelectedRemoteDevice.SerialNumber)
                        ? SelectedRemoteDevice.DeviceId
                        : SelectedRemoteDevice.SerialNumber;
                }
                RemoteDeviceStatusMessage = connected
                    ? GetLocalizedString("已连接远程设备：" + SelectedRemoteDevice.DisplayName, "Remote device connected: " + SelectedRemoteDevice.DisplayName)
                    : GetLocalizedString("远程设备连接失败", "Remote device connection failed");
            }
            finally
            {
                IsRemoteSessionConnecting = false;
            }
        }

        /// <summary>
        /// Device display fields are reset only when the local connection coordinator is not
        /// connected, so an existing local link keeps its shown details.
        /// </summary>
        [RelayCommand]
        public async Task DisconnectRemoteDeviceAsync()
        {
            await _remoteDeviceClientService.DisconnectAsync();
            IsRemoteSessionConnected = false;
            IsRemoteSessionConnecting = false;
            if (!_deviceConnectionCoordinator.IsConnected)
            {
                IsConnected = false;
                Device.IsConnected = false;
                Device.Name = GetLocalizedString("未连接", "Not Connected");
                Device.Model = "---";
                Device.SerialNumber = "---";
                Device.BatteryLevel = 0;
            }
            RemoteDeviceStatusMessage = GetLocalizedString("远程设备已断开", "Remote device disconnected");
        }

        /// <summary>
        /// Works as a toggle: while connected or still connecting, it stops the gateway. Otherwise
        /// it needs a user and a device identity, then registers a single gateway device built from
        /// the binding request fields. The connecting flag is cleared in finally.
        /// </summary>
        [RelayCommand]
        public async Task ToggleRemoteGatewayAsync()
        {
            if (IsRemoteGatewayConnected || IsRemoteGatewayConnecting)
            {
                await _remoteGatewayService.DisconnectAsync();
                IsRemoteGatewayConnected = false;
                IsRemoteGatewayConnecting = false;
                RemoteDeviceStatusMessage = GetLocalizedString("远程网关已关闭", "Remote gateway stopped");
                return;
            }

            if (CurrentUser == null)
            {
                RemoteDeviceStatusMessage = GetLocalizedString("请先登录后开启远程网关", "Sign in before starting the remote gateway");
                return;
            }

            var request = CreateCurrentDeviceBindingRequest();
            if (request == null)
            {
                RemoteDeviceStatusMessage = GetLocalizedString("当前设备缺少可上线的设备标识", "The current device has no online identity");
                return;
            }

            IsRemoteGatewayConnecting = true;
            RemoteDeviceStatusMessage = GetLocalizedString("正在开启远程网关...", "Starting remote gateway...");
            try
            {
                var gatewayDevice = new RemoteGatewayDevice
                {
                    DeviceId = request.DeviceId,
                    ProductKind = request.ProductKind,
                    ModelName = request.ModelName,
                    SerialNumber = request.SerialNumber,
                    TransportKind = request.TransportKind,
                    TransportId = request.TransportId
                };
                var connected = await _remoteGatewayService.ConnectAsync(
                    CurrentUser,
                    new[] { gatewayDevice },
                    _cloudEndpointConfig.ResolveDeviceWebSocketUrl());
                IsRemoteGatewayConnected = connected;
                RemoteDeviceStatusMessage = connected
                    ? GetLocalizedString("远程网关已上线", "Remote gateway is online")
                    : GetLocalizedString("远程网关上线失败", "Remote gateway failed to start");
            }
            finally
            {
                IsRemoteGatewayConnecting = false;
            }
        }

        /// <summary>
        /// Returns silently when nobody is signed in, no device is connected, or no identity can be
        /// built. Otherwise it refreshes MyDevices and, if no bound device matches the DeviceId
        /// (case-insensitive), asks on the UI thread whether to bind.
        /// </summary>
        private async Task PromptBindCurrentDeviceIfNeededAsync()
        {
            if (CurrentUser == null || !IsConnected)
            {
                return;
            }

            var request = CreateCurrentDeviceBindingRequest();
            if (request == null)
            {
                return;
            }

            var result = await _deviceBindingService.GetMyDevicesAsync(CurrentUser);
            if (!result.IsSuccess || result.Value == null)
            {
                RemoteDeviceStatusMessage = result.Message;
                return;
            }

            MyDevices.Clear();
            foreach (var device in result.Value)
            {
                MyDevices.Add(device);
            }

            if (MyDevices.Any(device => device.DeviceId.Equals(request.DeviceId, StringComparison.OrdinalIgnoreCase)))
            {
                RemoteDeviceStatusMessage = GetLocalizedString("当前设备已绑定", "Current device is already bound");
                return;
            }

            // The dialog is shown through the dispatcher, so the await can resume off the UI
            // thread without affecting it.
            var dialogResult = await Application.Current.Dispatcher.InvokeAsync(() => ConfirmDialog.ShowMessage(
                Application.Current.MainWindow,
                GetLocalizedString("绑定设备", "Bind Device"),
                GetLocalizedString(
                    $"检测到新设备：{request.Alias}\n是否绑定到当前账号？\n\n绑定后可在远程设备列表中选择它。",
                    $"New device detected: {request.Alias}\nBind it to this account?\n\nAfter binding, it will appear in Remote Devices."),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question,
                GetLocalizedString("绑定", "Bind"),
                GetLocalizedString("稍后", "Later"),
                false));
            if (dialogResult == System.Windows.MessageBoxResult.Yes)
            {
                // BindCurrentDeviceAsync rebuilds the request and repeats its own checks rather
                // than reusing this one.
                await BindCurrentDeviceAsync();
            }
        }

        /// <summary>
        /// FirstBindingText picks among its candidates in the order listed. Transport kind and id
        /// come from the connection coordinator, then the selected port, then an empty string. The
        /// request is null when serial number, transport id and model name all resolve to blank
        /// text. The alias prefers the device name, then the model name, then the serial number.
        /// </summary>
        private DeviceBindingRequest? CreateCurrentDeviceBindingRequest()
        {
            var modelName = FirstBindingText(Device.Model, Device.Name, CurrentDevice.ModelName, CurrentProductDisplayName);
            var serialNumber = NormalizeBindingText(Device.SerialNumber);
            var transportKind = _deviceConnectionCoordinator.TransportKind?.ToString()
                                ?? SelectedPort?.Kind.ToString()
                                ?? "";
            var transportId = _deviceConnectionCoordinator.PortName ?? SelectedPort?.PortName ?? "";
            if (string.IsNullOrWhiteSpace(FirstBindingText(serialNumber, transportId, modelName)))
            {
                return null;
            }

            return DeviceBindingService.CreateBindingRequest(
                ProductRegistry.ToKey(ActiveProductKind),
                modelName,
                serialNumber,
                transportKind,
                transportId,
                FirstBindingText(Device.Name, modelName, serialNumber),
                "");
        }
    }
}
