/*
 * Triggers standard and sample measurements, reads and writes the gloss standard-tile value,
 * manages standards, measurement records, colorimeter records and projects, and searches for
 * devices. Measurement triggers are forwarded to the remote session when one is connected;
 * otherwise they go to the device through the connection coordinator, after checks for connection,
 * a command already in flight, and a write-sequence flag used only for Bluetooth LE transmittance
 * devices. Record and project edits change the shared collections, then save the active project
 * state and autosave the workspace. Project switches change IsActive flags while
 * _isApplyingWorkspace is held true, then reload the active project state. Device search probes
 * USB ports, with a limit on how many run at once, alongside a Bluetooth scan, and merges each
 * result into AvailablePorts in sorted order as it arrives.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Gloss;
using 光泽度Pro.Core.Qc;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Model;
using 光泽度Pro.ViewModel.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace 光泽度Pro.ViewModel
{
    public partial class MainViewModel
    {
        [RelayCommand]
        public void ClearColorimeterEventLogs()
        {
            // The change notification for HasColorimeterEventLogs is raised explicitly after
            // clearing, so bindings re-read the derived flag.
            ColorimeterEventLogs.Clear();
            OnPropertyChanged(nameof(HasColorimeterEventLogs));
            ColorimeterDevice.RefreshEventLogState();
        }

        /// <summary>
        /// Synchronous wrapper: blocks the calling thread until MeasureStandardAsync completes and
        /// returns its result.
        /// </summary>
        public bool MeasureStandard()
            => MeasureStandardAsync().GetAwaiter().GetResult();

        /// <summary>
        /// For transmittance, the request carries the target ("standard" or "sample") and the
        /// selected channel key under "channel". Other products use the parameterless trigger
        /// command, so target has no effect for them.
        /// </summary>
        private byte[] BuildActiveProductMeasureCommand(string target)
            => ActiveProductKind == ProductKind.Transmittance
                ? _deviceConnectionCoordinator.BuildTriggerMeasurementCommand(new MeasureRequest
                {
                    Target = target,
                    Options = { ["channel"] = _selectedTransmittanceChannelKey }
                })
                : _deviceConnectionCoordinator.BuildTriggerMeasurementCommand();

        /// <summary>
        /// Yields only StandardValue. It is null whenever the info call returns null: precondition
        /// failed, device returned nothing, or an exception was caught.
        /// </summary>
        public async Task<double?> ReadGlossStandardValueAsync()
            => (await ReadGlossStandardValueInfoAsync())?.StandardValue;

        public async Task<GlossStandardValueInfo?> ReadGlossStandardValueInfoAsync()
        {
            if (!CanUseGlossStandardValueTool())
            {
                // CanUseGlossStandardValueTool has already written the reason into
                // LastConnectionError, so nothing is overwritten here.
                return null;
            }

            try
            {
                // Cleared before the device call so a message from an earlier attempt does not
                // outlive a successful read.
                LastConnectionError = string.Empty;
                var info = await _deviceConnectionCoordinator.ReadGlossStandardValueInfoAsync();
                // A null result from the coordinator counts as a failed read; the message points
                // at the connection and at continuous measurement mode.
                if (info is null)
                {
                    LastConnectionError = GetLocalizedString(
                        "读取标准板定标值失败，请确认设备已连接并处于非连续测量状态",
                        "Failed to read the tile value. Check the device connection and measurement mode.");
                }

                return info;
            }
            catch (Exception exception)
            {
                // Exceptions never reach the caller: the exception text goes into
                // LastConnectionError and null is returned.
                LastConnectionError = GetLocalizedString(
                    $"读取标准板定标值失败：{exception.Message}",
                    $"Failed to read the tile value: {exception.Message}");
                return null;
            }
        }

        public async Task<GlossStandardValueWriteResult> WriteGlossStandardValueAsync(double standardValue)
        {
            if (!CanUseGlossStandardValueTool())
            {
                // Failed result built from the message the precondition check just set; the middle
                // value is left null.
                return new GlossStandardValueWriteResult(false, null, LastConnectionError);
            }

            try
            {
                LastConnectionError = string.Empty;
                var result = await _deviceConnectionCoordinator.WriteGlossStandardValueAsync(standardValue);
                if (!result.Success)
                {
                    // The device's own ErrorMessage is used for both languages when present; the
                    // default text is used only when it is null. The result is returned unchanged,
                    // so its ErrorMessage can still be null while LastConnectionError is filled.
                    LastConnectionError = GetLocalizedString(
                        result.ErrorMessage ?? "写入标准板定标值失败",
                        result.ErrorMessage ?? "Failed to write the tile value.");
                }

                return result;
            }
            catch (Exception exception)
            {
                LastConnectionError = GetLocalizedString(
                    $"写入标准板定标值失败：{exception.Message}",
                    $"Failed to write the tile value: {exception.Message}");
                // Same failed-result shape as the precondition failure, carrying the exception
                // text.
                return new GlossStandardValueWriteResult(false, null, LastConnectionError);
            }
        }

        public async Task<bool> TriggerGlossStandardCalibrationAsync()
        {
            if (!CanUseGlossStandardValueTool())
            {
                return false;
            }

            try
            {
                LastConnectionError = string.Empty;
                // The coordinator's bool is passed through; false from the device gets a message
                // about tile placement and continuous mode.
                var succeeded = await _deviceConnectionCoordinator.TriggerGlossStandardCalibrationAsync();
                if (!succeeded)
                {
                    LastConnectionError = GetLocalizedString(
                        "标准板校准失败，请确认已放好标准板且设备不在连续测量模式",
                        "Standard calibration failed. Place the tile and leave continuous mode.");
                }

                return succeeded;
            }
            catch (Exception exception)
            {
                LastConnectionError = GetLocalizedString(
                    $"标准板校准失败：{exception.Message}",
                    $"Standard calibration failed: {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks run in this order and stop at the first failure, each setting its own localized
        /// message: gloss product, then connection, then no command in flight. A disconnected
        /// transmittance device gets the product message, because the product check comes first.
        /// </summary>
        private bool CanUseGlossStandardValueTool()
        {
            if (ActiveProductKind != ProductKind.Gloss)
            {
                LastConnectionError = GetLocalizedString("标准板定标值仅支持光泽度仪", "Tile value editing is only available for gloss meters.");
                return false;
            }

            if (!_deviceConnectionCoordinator.IsConnected)
            {
                LastConnectionError = GetLocalizedString("设备未连接，无法修改标准板定标值", "Device is not connected.");
                return false;
            }

            if (_deviceCommandSession.IsInFlight)
            {
                LastConnectionError = GetLocalizedString("测量进行中，请稍候再修改标准板定标值", "A measurement is in progress. Try again shortly.");
                return false;
            }

            return true;
        }

        public async Task<bool> MeasureStandardAsync()
        {
            // When _isExecutingRemoteGatewayCommand is set, the measurement runs locally even
            // while a remote session is connected.
            if (IsRemoteSessionConnected && !_isExecutingRemoteGatewayCommand)
            {
                return await SendRemoteBusinessCommandAsync("measure_standard");
            }

            // Same limit of 5 that CanAddStandard reports.
            if (Standards.Count >= 5)
            {
                LastConnectionError = "标准品最多保存 5 个";
                return false;
            }

            if (!_deviceConnectionCoordinator.IsConnected)
            {
                LastConnectionError = "设备未连接，无法采集标准品";
                DeviceCommunicationService.LogSerialDebug("STANDARD skipped: device not connected");
                return false;
            }

            if (_deviceCommandSession.IsInFlight)
            {
                LastConnectionError = "测量进行中，请稍候";
                DeviceCommunicationService.LogSerialDebug("STANDARD skipped: previous measure is still in flight");
                return false;
            }

            // Once this succeeds, the finally block clears the write-sequence flag on every exit
            // path, including the early return below.
            if (!TryBeginTglBleWriteSequence("standard"))
            {
                return false;
            }

            try
            {
                if (!await ProbeTglBleWriteChannelBeforeMeasureAsync("standard"))
                {
                    return false;
                }

                // Set before the command is sent, so it is already in place when a reply can
                // arrive.
                _pendingCaptureTarget = MeasurementCaptureTarget.Standard;
                var command = BuildActiveProductMeasureCommand("standard");

                // The timeout starts before sending. If sending fails, FinishMeasureCommand ends
                // the command started here, so the session does not stay pending until the
                // timeout.
                StartMeasureCommandTimeout();
                var sent = await _deviceConnectionCoordinator.SendRawDataAsync(command);
                if (!sent)
                {
                    LastConnectionError = "标准品采集指令发送失败";
                    DeviceCommunicationService.LogSerialDebug("STANDARD send failed");
                    await ProbeTglBleWriteChannelAfterMeasureSendFailureAsync("standard");
                    FinishMeasureCommand();
                }
                // True only means the command was written to the device, not that a reading was
                // received.
                return sent;
            }
            finally
            {
                EndTglBleWriteSequenceIfNeeded();
            }
        }

        /// <summary>
        /// Derived from Standards.Count; DeleteStandard raises its change notification.
        /// </summary>
        public bool CanAddStandard => Standards.Count < 5;

        /// <summary>
        /// Selection is exclusive: every standard is unflagged before the chosen one is flagged.
        /// Evaluation is then refreshed against the new standard and the state is saved. The
        /// argument is not checked for membership in Standards.
        /// </summary>
        public void SelectStandard(MeasurementItem standard)
        {
            foreach (var item in Standards)
            {
                item.IsSelected = false;
            }

            standard.IsSelected = true;
            StandardMeasurement = standard;
            SaveActiveProjectState();
            RefreshLatestEvaluation();
            AutoSaveWorkspace();
        }

        public void DeleteStandard(MeasurementItem standard)
        {
            Standards.Remove(standard);

            // Only when the deleted item was the current standard: the first remaining standard is
            // selected through SelectStandard, which also saves. With none left, the standard
            // becomes null and evaluation is refreshed.
            if (ReferenceEquals(StandardMeasurement, standard))
            {
                var nextStandard = Standards.FirstOrDefault();
                if (nextStandard is not null)
                {
                    SelectStandard(nextStandard);
                }
                else
                {
                    StandardMeasurement = null;
                    RefreshLatestEvaluation();
                }
            }

            // Removing a standard can free a slot under the limit of 5, so CanAddStandard is
            // notified.
            OnPropertyChanged(nameof(CanAddStandard));
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        /// <summary>
        /// Synchronous wrapper that blocks until MeasureSampleAsync completes.
        /// </summary>
        public bool MeasureSample()
            => MeasureSampleAsync().GetAwaiter().GetResult();

        /// <summary>
        /// Same remote, connection, in-flight and write-sequence checks as MeasureStandardAsync,
        /// without the limit of 5 and without setting a capture target.
        /// </summary>
        public async Task<bool> MeasureSampleAsync()
        {
            if (IsRemoteSessionConnected && !_isExecutingRemoteGatewayCommand)
            {
                return await SendRemoteBusinessCommandAsync("measure_sample");
            }

            DeviceCommunicationService.LogSerialDebug(
                $"MEASURE requested connected={_deviceConnectionCoordinator.IsConnected} transport={_deviceConnectionCoordinator.TransportKind?.ToString() ?? "<none>"} port={_deviceConnectionCoordinator.PortName ?? "<none>"}");
            if (!_deviceConnectionCoordinator.IsConnected)
            {
                LastConnectionError = "设备未连接，无法触发测量";
                DeviceCommunicationService.LogSerialDebug("MEASURE skipped: device not connected");
                return false;
            }

            if (_deviceCommandSession.IsInFlight)
            {
                LastConnectionError = "测量进行中，请稍后";
                DeviceCommunicationService.LogSerialDebug("MEASURE skipped: previous measure is still in flight");
                return false;
            }

            if (!TryBeginTglBleWriteSequence("sample"))
            {
                return false;
            }

            try
            {
                if (!await ProbeTglBleWriteChannelBeforeMeasureAsync("sample"))
                {
                    return false;
                }

                var command = BuildActiveProductMeasureCommand("sample");

                StartMeasureCommandTimeout();
                var sent = await _deviceConnectionCoordinator.SendRawDataAsync(command);
                if (!sent)
                {
                    LastConnectionError = "测量指令发送失败";
                    DeviceCommunicationService.LogSerialDebug("MEASURE send failed");
                    await ProbeTglBleWriteChannelAfterMeasureSendFailureAsync("sample");
                    FinishMeasureCommand();
                }
                return sent;
            }
            finally
            {
                EndTglBleWriteSequenceIfNeeded();
            }
        }

        /// <summary>
        /// Only Bluetooth LE transmittance devices use the flag; for every other case this returns
        /// true without touching it.
        /// </summary>
        private bool TryBeginTglBleWriteSequence(string context)
        {
            if (!ShouldProbeTglBleWriteChannel())
            {
                return true;
            }

            // A second overlapping measurement on that transport is refused with a message instead
            // of starting another write sequence.
            if (_isTglBleWriteSequenceInFlight)
            {
                LastConnectionError = "蓝牙写入诊断进行中，请稍候";
                DeviceCommunicationService.LogSerialDebug($"TGL BLE write sequence skipped context={context}: previous write sequence is still in flight");
                return false;
            }

            _isTglBleWriteSequenceInFlight = true;
            return true;
        }

        /// <summary>
        /// Clears unconditionally. When TryBeginTglBleWriteSequence did not set the flag, it is
        /// already false.
        /// </summary>
        private void EndTglBleWriteSequenceIfNeeded()
        {
            _isTglBleWriteSequenceInFlight = false;
        }

        /// <summary>
        /// Both conditions must hold: transmittance product and Bluetooth LE transport.
        /// </summary>
        private bool ShouldProbeTglBleWriteChannel()
            => ActiveProductKind == ProductKind.Transmittance
                && _deviceConnectionCoordinator.TransportKind == DeviceTransportKind.BluetoothLe;

        /// <summary>
        /// Returns true in both branches; for the Bluetooth LE transmittance case it first logs
        /// that the probe is skipped. The measurement path therefore never stops here.
        /// </summary>
        private Task<bool> ProbeTglBleWriteChannelBeforeMeasureAsync(string context)
        {
            if (!ShouldProbeTglBleWriteChannel())
            {
                return Task.FromResult(true);
            }

            DeviceCommunicationService.LogSerialDebug(
                $"TGL BLE write probe before {context} measure skipped: TglBinaryV1 measure uses normal write");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Completes at once; for the Bluetooth LE transmittance case it only writes a log line.
        /// </summary>
        private Task ProbeTglBleWriteChannelAfterMeasureSendFailureAsync(string context)
        {
            if (!ShouldProbeTglBleWriteChannel())
            {
                return Task.CompletedTask;
            }

            DeviceCommunicationService.LogSerialDebug(
                $"TGL BLE write probe after {context} measure send failure skipped: no extra probe for TglBinaryV1 measure");
            return Task.CompletedTask;
        }

        public void AddProject(string projectName)
        {
            // The outgoing project's state is saved before the active flags move to the new
            // project.
            SaveActiveProjectState();

            var newProject = new ProjectItem(projectName, true);

            // Held true while IsActive flags change and the project is added; the finally resets
            // it even if an exception is thrown.
            _isApplyingWorkspace = true;
            try
            {
                foreach (var project in Projects)
                {
                    project.IsActive = false;
                }

                Projects.Add(newProject);
                // Gives the new project an empty runtime state under its Id before
                // LoadActiveProjectState runs.
                _projectStates[newProject.Id] = new ProjectRuntimeState();
            }
            finally
            {
                _isApplyingWorkspace = false;
            }

            // Loads the now-active project's state, then forces a workspace save instead of the
            // regular autosave.
            LoadActiveProjectState();
            OnPropertyChanged(nameof(Projects));
            OnPropertyChanged(nameof(ActiveProject));
            ForceSaveWorkspace();
        }

        public void ClearRecords()
        {
            // Colorimeter standards share the collection with samples, so only non-standard items
            // are deleted. ToList takes a snapshot because each DeleteColorimeterMeasurement call
            // removes from the collection and saves on its own. The return keeps Measurements
            // untouched.
            if (ActiveProductKind == ProductKind.Colorimeter)
            {
                // 色度计记录与标准品同在 ColorimeterMeasurements，只清除样品
                foreach (var item in ColorimeterMeasurements.Where(item => item.Type != "standard").ToList())
                {
                    DeleteColorimeterMeasurement(item);
                }

                return;
            }

            Measurements.Clear();
            // The latest measurement falls back to the current standard, then to a new empty
            // measurement.
            LatestMeasurement = StandardMeasurement ?? CreateEmptyMeasurement();
            OnPropertyChanged(nameof(Measurements));
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        public void DeleteMeasurement(MeasurementItem measurement)
        {
            // A measurement not in the list causes no notification and no save.
            if (!Measurements.Remove(measurement))
            {
                return;
            }

            if (ReferenceEquals(LatestMeasurement, measurement))
            {
                // Fallback order when the deleted item was the latest: first remaining
                // measurement, then the standard, then a new empty one.
                LatestMeasurement = Measurements.FirstOrDefault() ?? StandardMeasurement ?? CreateEmptyMeasurement();
            }

            OnPropertyChanged(nameof(Measurements));
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        public bool CommitMeasurementHistoryRecordName(MeasurementRecordData record)
        {
            // The name is normalized by record type. record.ProductKind picks the collection to
            // search, and ids match case-insensitively. The new name is written to both the stored
            // item and the passed record; false means nothing was found and nothing changed.
            var normalizedName = MeasurementHistoryViewModel.NormalizeName(record.Name, record.RecordType);
            if (ProductRegistry.FromKey(record.ProductKind) == ProductKind.Colorimeter)
            {
                var existing = ColorimeterMeasurements.FirstOrDefault(item =>
                    string.Equals(item.Id, record.Id, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    return false;
                }

                // The old name is captured before overwriting, so LearnColorimeterNameSeed gets
                // both names.
                var previousName = existing.Name;
                existing.Name = normalizedName;
                record.Name = normalizedName;

                LearnColorimeterNameSeed(existing, previousName);
                RefreshCommonQcViewModels();
                RefreshColorimeterHistoryViewModel();
                SaveActiveProjectState();
                AutoSaveWorkspace();
                return true;
            }

            // Measurements are searched before Standards, so a sample record is found before a
            // standard with the same id.
            var measurement = Measurements.FirstOrDefault(item =>
                string.Equals(item.Id, record.Id, StringComparison.OrdinalIgnoreCase))
                ?? Standards.FirstOrDefault(item =>
                    string.Equals(item.Id, record.Id, StringComparison.OrdinalIgnoreCase));
            if (measurement is null)
            {
                return false;
            }

            measurement.Name = normalizedName;
            record.Name = normalizedName;
            RefreshHistoryView();
            RefreshCommonQcViewModels();
            SaveActiveProjectState();
            AutoSaveWorkspace();
            return true;
        }

        /// <summary>
        /// Returns false when no item has the record's id. Standards are searched only when no
        /// measurement matched. DeleteStandard and DeleteMeasurement save on their own; this method
        /// then refreshes the history and QC views. The colorimeter branch relies on the refreshes
        /// inside DeleteColorimeterMeasurement.
        /// </summary>
        public bool DeleteMeasurementHistoryRecord(MeasurementRecordData record)
        {
            if (ProductRegistry.FromKey(record.ProductKind) == ProductKind.Colorimeter)
            {
                var existing = ColorimeterMeasurements.FirstOrDefault(item =>
                    string.Equals(item.Id, record.Id, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    return false;
                }

                DeleteColorimeterMeasurement(existing);
                return true;
            }

            var measurement = Measurements.FirstOrDefault(item =>
                string.Equals(item.Id, record.Id, StringComparison.OrdinalIgnoreCase));
            var standard = measurement is null
                ? Standards.FirstOrDefault(item =>
                    string.Equals(item.Id, record.Id, StringComparison.OrdinalIgnoreCase))
                : null;
            if (measurement is null && standard is null)
            {
                return false;
            }

            if (standard is not null)
            {
                DeleteStandard(standard);
            }
            else
            {
                DeleteMeasurement(measurement!);
            }

            RefreshHistoryView();
            RefreshCommonQcViewModels();
            return true;
        }

        public void CommitColorimeterMeasurementName(ColorimeterMeasurementItem measurement)
        {
            // Read before CommitNameEdit so name-seed learning receives the name as it was before
            // the edit.
            var previousName = measurement.NameBeforeEdit;
            measurement.CommitNameEdit();
            LearnColorimeterNameSeed(measurement, previousName);
            RefreshCommonQcViewModels();
            RefreshColorimeterHistoryViewModel();
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        public void DeleteColorimeterMeasurement(ColorimeterMeasurementItem measurement)
        {
            if (!ColorimeterMeasurements.Remove(measurement))
            {
                return;
            }

            // A pending retest that points at the removed item is dropped.
            if (ReferenceEquals(_pendingColorimeterRetestMeasurement, measurement))
            {
                _pendingColorimeterRetestMeasurement = null;
            }

            // Latest becomes the first remaining item of any type, and the standard becomes the
            // first of type "standard". Both end up null when nothing matches.
            LatestColorimeterMeasurement = ColorimeterMeasurements.FirstOrDefault();
            ColorimeterStandardMeasurement = ColorimeterMeasurements.FirstOrDefault(item => item.Type == "standard");
            RestoreColorimeterComputedState();
            RefreshCommonQcViewModels();
            RefreshColorimeterHistoryViewModel();
            OnPropertyChanged(nameof(HasColorimeterMeasurements));
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        public void DeleteProject(ProjectItem project)
        {
            // Projects not in the list are ignored without saving.
            if (!Projects.Contains(project))
            {
                return;
            }

            SaveActiveProjectState();
            var wasActive = project.IsActive;

            _isApplyingWorkspace = true;
            try
            {
                Projects.Remove(project);

                // If the active project was deleted, the first remaining one becomes active. When
                // the list is empty, no project is active.
                if (wasActive && Projects.Count > 0)
                {
                    Projects[0].IsActive = true;
                }
            }
            finally
            {
                _isApplyingWorkspace = false;
            }

            LoadActiveProjectState();
            OnPropertyChanged(nameof(Projects));
            OnPropertyChanged(nameof(ActiveProject));
            ForceSaveWorkspace();
        }

        public void RenameProject(ProjectItem project, string newName)
        {
            // Only the name changes, so no state reload is needed, and a regular autosave is used
            // instead of a forced save.
            project.Name = newName;
            OnPropertyChanged(nameof(Projects));
            OnPropertyChanged(nameof(ActiveProject));
            AutoSaveWorkspace();
        }

        public void SetActiveProject(ProjectItem project)
        {
            // Returns at once when the project is already active, so state is not saved and
            // reloaded needlessly.
            if (project.IsActive)
            {
                return;
            }

            SaveActiveProjectState();

            _isApplyingWorkspace = true;
            try
            {
                foreach (var item in Projects)
                {
                    // Compared by reference, so after the loop only the given project is active.
                    item.IsActive = ReferenceEquals(item, project);
                }
            }
            finally
            {
                _isApplyingWorkspace = false;
            }

            LoadActiveProjectState();
            OnPropertyChanged(nameof(Projects));
            OnPropertyChanged(nameof(ActiveProject));
            ForceSaveWorkspace();
        }

        public void SwitchLanguage()
        {
            // Toggles between "zh" and "en"; any value other than "zh" becomes "zh". CurrentDate
            // is then notified explicitly.
            CurrentLanguage = CurrentLanguage == "zh" ? "en" : "zh";
            OnPropertyChanged(nameof(CurrentDate));
        }

        public async Task RefreshPortsAsync()
        {
            // Skipped while connected or while a scan is already running; IsScanningDevices is
            // cleared in the finally block so a later call can run.
            if (IsConnected || IsScanningDevices)
            {
                return;
            }

            IsScanningDevices = true;
            LastConnectionError = string.Empty;
            DeviceSearchStatus = string.Empty;

            try
            {
                // The selection key is remembered before the list is cleared, so
                // RefreshSelectedDevice can restore it as matching devices reappear.
                var previousSelection = SelectedPort?.SelectionKey;
                var baudRate = SelectedBaudRate;
                var activeProductKind = ActiveProductKind;
                DeviceSearchStatus = GetLocalizedString("正在列出 USB 端口", "Listing USB ports");
                // COM1 is always excluded, and ports are ordered by GetPortSortKey before probing.
                var ports = DeviceConnectionCoordinator.GetAvailablePorts()
                    .Where(port => !port.Equals("COM1", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(GetPortSortKey)
                    .ToArray();

                AvailablePorts.Clear();
                RefreshSelectedDevice(previousSelection);
                NotifyDeviceListChanged();
                // Yields so the caller's context can process the cleared list before the searches
                // start.
                await Task.Yield();

                DeviceSearchStatus = ports.Length > 0
                    ? GetLocalizedString($"正在并行搜索 USB {ports.Length} 个端口和蓝牙设备", $"Searching {ports.Length} USB ports and Bluetooth in parallel")
                    : GetLocalizedString("正在搜索蓝牙设备", "Searching Bluetooth devices");

                // The Bluetooth scan starts first and runs alongside the USB probes; any exception
                // in it turns into an empty list.
                var bluetoothSearchTask = SearchBluetoothDevicesSafelyAsync();
                // Limits concurrent USB probes to MaxParallelUsbSearchCount; the semaphore is
                // disposed when the method scope ends.
                using var usbSearchGate = new SemaphoreSlim(MaxParallelUsbSearchCount);
                var usbSearchTasks = ports
                    .Select(port => SearchUsbPortAsync(port, baudRate, activeProductKind, usbSearchGate))
                    .ToList();
                var usbCompleted = 0;
                var hiddenUsbCount = 0;
                var bluetoothCompleted = false;
                var pendingSearches = new List<Task>(usbSearchTasks)
                {
                    bluetoothSearchTask
                };

                // Results are handled in completion order. With 3 ports plus Bluetooth, the loop
                // runs 4 times, and after the first USB result the status reads "USB 1/3,
                // Bluetooth scanning".
                while (pendingSearches.Count > 0)
                {
                    var completedSearch = await Task.WhenAny(pendingSearches);
                    pendingSearches.Remove(completedSearch);

                    if (ReferenceEquals(completedSearch, bluetoothSearchTask))
                    {
                        bluetoothCompleted = true;
                        AddBluetoothDevices(await bluetoothSearchTask);
                    }
                    else if (completedSearch is Task<UsbPortSearchResult> usbSearchTask)
                    {
                        var result = await usbSearchTask;
                        usbCompleted++;
                        // A port whose probe returned nothing or threw is still listed, as a plain
                        // port option without identification.
                        if (result.ProbeResult is null)
                        {
                            AddOrReplaceDeviceOption(CreateDevicePortOption(result.PortName));
                        }
                        else
                        {
                            AddUsbSearchResult(result);
                        }
                    }

                    RefreshSelectedDevice(previousSelection);
                    NotifyDeviceListChanged();
                    // Progress text is set only while searches remain; the completion text after
                    // the loop replaces it.
                    if (pendingSearches.Count > 0)
                    {
                        DeviceSearchStatus = BuildDeviceSearchProgressText(usbCompleted, ports.Length, bluetoothCompleted);
                    }
                    await Task.Yield();
                }

                RefreshSelectedDevice(previousSelection);
                // Counted after all merges, so a replaced entry is counted once.
                var usbCount = AvailablePorts.Count(p => p.Kind == DeviceTransportKind.UsbSerial);
                var bleCount = AvailablePorts.Count(p => p.Kind == DeviceTransportKind.BluetoothLe);
                DeviceSearchStatus = BuildDeviceSearchCompleteText(usbCount, bleCount, hiddenUsbCount);
            }
            catch (Exception exception)
            {
                LastConnectionError = GetLocalizedString($"搜索设备失败：{exception.Message}", $"Device search failed: {exception.Message}");
            }
            finally
            {
                // Runs on success and failure alike so the list view updates and scanning ends.
                NotifyDeviceListChanged();
                IsScanningDevices = false;
            }
        }

        private async Task<UsbPortSearchResult> SearchUsbPortAsync(
            string portName,
            int baudRate,
            ProductKind preferredProduct,
            SemaphoreSlim usbSearchGate)
        {
            // Every probe waits on the shared gate; the finally releases it even when the probe
            // throws.
            await usbSearchGate.WaitAsync();
            try
            {
                var probeResult = await DeviceConnectionCoordinator.TryIdentifyAnyUsbDeviceAsync(
                    portName,
                    baudRate,
                    UsbSearchProbeTimeoutMs,
                    preferredProduct);

                return new UsbPortSearchResult(portName, probeResult);
            }
            catch (Exception)
            {
                // Exceptions become a null probe result, so one failing port cannot fault the
                // collection loop.
                return new UsbPortSearchResult(portName, null);
            }
            finally
            {
                usbSearchGate.Release();
            }
        }

        /// <summary>
        /// Any exception from the Bluetooth lookup becomes an empty array, so the Task.WhenAny loop
        /// always gets a result from it.
        /// </summary>
        private static async Task<IReadOnlyList<DeviceTransportDescriptor>> SearchBluetoothDevicesSafelyAsync()
        {
            try
            {
                return await DeviceConnectionCoordinator.GetAvailableBluetoothDevicesAsync();
            }
            catch (Exception)
            {
                return Array.Empty<DeviceTransportDescriptor>();
            }
        }

        private void AddUsbSearchResult(UsbPortSearchResult result)
        {
            // Guard for unidentified ports; those are added as plain options by the caller
            // instead.
            if (result.ProbeResult is null)
            {
                return;
            }
            var option = CreateDevicePortOption(result.PortName, result.ProbeResult);
            AddOrReplaceDeviceOption(option);
        }

        private void AddBluetoothDevices(IReadOnlyList<DeviceTransportDescriptor> bluetoothDevices)
        {
            foreach (var device in bluetoothDevices)
            {
                var option = CreateBluetoothDeviceOption(device);
                AddOrReplaceDeviceOption(option);
            }
        }

        /// <summary>
        /// An option is identified by Kind plus a case-insensitive PortName. A match is replaced in
        /// place and keeps its position. Otherwise the option goes after every entry that compares
        /// less than or equal, so equal-ranked options keep their arrival order; for example, a new
        /// Bluetooth option lands after all USB entries.
        /// </summary>
        private void AddOrReplaceDeviceOption(DevicePortOption option)
        {
            for (var index = 0; index < AvailablePorts.Count; index++)
            {
                var existing = AvailablePorts[index];
                if (existing.Kind == option.Kind &&
                    existing.PortName.Equals(option.PortName, StringComparison.OrdinalIgnoreCase))
                {
                    AvailablePorts[index] = option;
                    return;
                }
            }

            var insertIndex = 0;
            while (insertIndex < AvailablePorts.Count && CompareDevicePortOptions(AvailablePorts[insertIndex], option) <= 0)
            {
                insertIndex++;
            }

            AvailablePorts.Insert(insertIndex, option);
        }

        /// <summary>
        /// Sorts by transport group first (USB 0, Bluetooth LE 1, others 2). Within USB it sorts by
        /// port sort key, and ties and other kinds fall back to display name, compared in the
        /// current culture ignoring case.
        /// </summary>
        private static int CompareDevicePortOptions(DevicePortOption left, DevicePortOption right)
        {
            var kindComparison = GetDeviceOptionSortGroup(left.Kind).CompareTo(GetDeviceOptionSortGroup(right.Kind));
            if (kindComparison != 0)
            {
                return kindComparison;
            }

            if (left.Kind == DeviceTransportKind.UsbSerial)
            {
                var portComparison = GetPortSortKey(left.PortName).CompareTo(GetPortSortKey(right.PortName));
                if (portComparison != 0)
                {
                    return portComparison;
                }
            }

            return string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCultureIgnoreCase);
        }

        private static int GetDeviceOptionSortGroup(DeviceTransportKind kind) => kind switch
        {
            DeviceTransportKind.UsbSerial => 0,
            DeviceTransportKind.BluetoothLe => 1,
            _ => 2
        };

        /// <summary>
        /// Example: 2 of 5 USB probes done and Bluetooth still running gives "Searching devices:
        /// USB 2/5, Bluetooth scanning".
        /// </summary>
        private string BuildDeviceSearchProgressText(int completedUsbCount, int totalUsbCount, bool bluetoothCompleted)
        {
            var bluetoothText = bluetoothCompleted
                ? GetLocalizedString("蓝牙完成", "Bluetooth done")
                : GetLocalizedString("蓝牙搜索中", "Bluetooth scanning");
            return GetLocalizedString(
                $"正在搜索设备：USB {completedUsbCount}/{totalUsbCount}，{bluetoothText}",
                $"Searching devices: USB {completedUsbCount}/{totalUsbCount}, {bluetoothText}");
        }

        /// <summary>
        /// One of four texts is chosen by whether any device is listed and whether hiddenUsbCount
        /// is above zero.
        /// </summary>
        private string BuildDeviceSearchCompleteText(int usbCount, int bleCount, int hiddenUsbCount)
        {
            if (AvailablePorts.Count > 0)
            {
                return hiddenUsbCount > 0
                    ? GetLocalizedString($"搜索完成：USB {usbCount} 个，蓝牙 {bleCount} 个；已隐藏 {hiddenUsbCount} 个未识别串口。选择设备后点击连接。", $"Search complete: {usbCount} USB, {bleCount} Bluetooth; hidden {hiddenUsbCount} unidentified serial ports. Select a device and connect.")
                    : GetLocalizedString($"搜索完成：USB {usbCount} 个，蓝牙 {bleCount} 个。选择设备后点击连接。", $"Search complete: {usbCount} USB, {bleCount} Bluetooth. Select a device and connect.");
            }

            return hiddenUsbCount > 0
                ? GetLocalizedString($"未发现已识别设备，已隐藏 {hiddenUsbCount} 个未识别串口。", $"No identified device found; hidden {hiddenUsbCount} unidentified serial ports.")
                : GetLocalizedString("未发现设备", "No device found");
        }
    }
}
