/*
 * Connects to and disconnects from measuring devices, and turns what they report into device
 * display state and colorimeter measurement records. ConnectAsync settles which product protocol
 * to use, probing USB ports when the kind is unknown, and switches the active product before
 * handing the port to the connection coordinator. Disconnect tears down pending measurement and
 * remote sessions. While it runs, the _isDisconnectingDevice flag lets OnCommunicationError drop
 * receive errors caused by the closing port. Callbacks from the communication layer are moved onto
 * the UI dispatcher. Colorimeter frames either update device settings or become measurement items,
 * which are compared against the stored standard, refreshed into spectrum bars and saved to the
 * workspace.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;

namespace 光泽度Pro.ViewModel
{
    public partial class MainViewModel
    {
        // 连接设备
        [RelayCommand]
        public async Task ConnectAsync()
        {
            // Without a port nothing happens, and IsConnecting is never raised because the guard
            // comes first.
            if (SelectedPort == null) return;
            IsConnecting = true;

            // Cleared so that the failure branch below can tell whether this attempt already wrote
            // a more specific error.
            LastConnectionError = "";
            DeviceSearchStatus = "";
            try
            {
                // The attempt works on a local copy; SelectedPort is replaced only when an
                // identification succeeds.
                DevicePortOption connectTarget = SelectedPort;
                Core.Products.ProductKind connectProductKind = connectTarget.ProductKind;

                // Only USB serial targets of unknown kind get the multi-product probe; an unknown
                // Bluetooth target goes straight to the fallback below.
                if (connectProductKind == Core.Products.ProductKind.Unknown && connectTarget.Kind == DeviceTransportKind.UsbSerial)
                {
                    DeviceSearchStatus = GetLocalizedString("正在自动识别 USB 设备...", "Auto-identifying USB device...");
                    // The probe timeout is at least 1200 ms: a setting of 800 becomes 1200, while
                    // 2000 stays 2000. The active product is passed along as a hint.
                    var probe = await DeviceConnectionCoordinator.TryIdentifyAnyUsbDeviceAsync(
                        connectTarget.PortName,
                        SelectedBaudRate,
                        Math.Max(UsbSearchProbeTimeoutMs, 1200),
                        ActiveProductKind);
                    if (probe == null)
                    {
                        // A silent probe does not abort the connection. It connects with the
                        // active product's protocol, or with Colorimeter when no product is
                        // active.
                        connectProductKind = ActiveProductKind == Core.Products.ProductKind.Unknown
                            ? Core.Products.ProductKind.Colorimeter
                            : ActiveProductKind;
                        DeviceSearchStatus = GetLocalizedString(
                            "自动识别无响应，将按" + GetProductDisplayName(connectProductKind) + "协议连接...",
                            "Auto-identification did not respond. Connecting with " + GetProductDisplayName(connectProductKind) + " protocol...");
                    }
                    else
                    {
                        // The identified option replaces the list entry in place, so the port list
                        // shows the model. IndexOf must run before SelectedPort is reassigned, or
                        // the old entry would not be found.
                        connectTarget = CreateDevicePortOption(connectTarget.PortName, probe);
                        var selectedIndex = AvailablePorts.IndexOf(SelectedPort);
                        if (selectedIndex >= 0) AvailablePorts[selectedIndex] = connectTarget;
                        SelectedPort = connectTarget;
                        connectProductKind = probe.ProductKind;
                    }
                }

                // The kind is still unknown for non-USB targets, or when a probe reported Unknown.
                // Bluetooth keeps the active product if there is one; every other case falls back
                // to Gloss.
                if (connectProductKind == Core.Products.ProductKind.Unknown)
                {
                    connectProductKind = connectTarget.Kind == DeviceTransportKind.BluetoothLe && ActiveProductKind != Core.Products.ProductKind.Unknown
                        ? ActiveProductKind
                        : Core.Products.ProductKind.Gloss;
                }

                // The active product is switched, and the workspace saved, before connecting, so
                // product-specific state matches the protocol used below.
                if (connectProductKind != ActiveProductKind)
                {
                    SetActiveProduct(connectProductKind, saveWorkspace: true);
                }

                // A Gloss USB target with no model name needs a second identification. Unlike the
                // auto probe above, a failure here aborts the attempt with an error.
                if (connectProductKind == Core.Products.ProductKind.Gloss &&
                    connectTarget.Kind == DeviceTransportKind.UsbSerial &&
                    string.IsNullOrWhiteSpace(connectTarget.ModelName))
                {
                    DeviceSearchStatus = GetLocalizedString("正在识别 USB 设备...", "Identifying USB device...");
                    var identified = await DeviceConnectionCoordinator.TryIdentifyDeviceAsync(
                        connectTarget.PortName,
                        SelectedBaudRate,
                        1200);
                    if (identified == null)
                    {
                        LastConnectionError = GetLocalizedString("未识别到 USB 光泽度仪，请确认端口和设备连接", "No USB gloss meter identified. Check the port and device.");
                        // The early return still runs finally, which clears the status and
                        // IsConnecting.
                        return;
                    }

                    connectTarget = CreateDevicePortOption(connectTarget.PortName, identified);
                    var selectedIndex = AvailablePorts.IndexOf(SelectedPort);
                    if (selectedIndex >= 0) AvailablePorts[selectedIndex] = connectTarget;
                    SelectedPort = connectTarget;
                    // An identified option that still reports Unknown is treated as Gloss.
                    connectProductKind = connectTarget.ProductKind == Core.Products.ProductKind.Unknown
                        ? Core.Products.ProductKind.Gloss
                        : connectTarget.ProductKind;
                }

                // Probing used SelectedBaudRate, but the real connection uses the rate resolved
                // for this target and product.
                int connectBaudRate = ResolveConnectionBaudRate(connectTarget, connectProductKind);
                DeviceCommunicationService.LogSerialDebug(
                    $"CONNECT target kind={connectTarget.Kind} port={connectTarget.PortName} baud={connectBaudRate} product={connectProductKind}");
                if (await _deviceConnectionCoordinator.ConnectAsync(connectTarget.ToDescriptor(), connectBaudRate, connectProductKind))
                {
                    LastConnectionError = "";
                    IsConnected = true;
                    Device.IsConnected = true;
                    // The name falls back to the product display name. The serial number falls
                    // back to a localized "Bluetooth Device" or "USB Device" label.
                    Device.Name = string.IsNullOrWhiteSpace(connectTarget.ModelName) ? GetProductDisplayName(connectProductKind) : connectTarget.ModelName;
                    Device.SerialNumber = string.IsNullOrWhiteSpace(connectTarget.SerialNumber)
                        ? (connectTarget.Kind == DeviceTransportKind.BluetoothLe ? GetLocalizedString("蓝牙设备", "Bluetooth Device") : GetLocalizedString("USB 设备", "USB Device"))
                        : connectTarget.SerialNumber;
                    if (connectProductKind == Core.Products.ProductKind.Transmittance)
                        ApplyTransmittanceProbeResult(connectTarget.ProbeResult);
                    // Called without await, so ConnectAsync reaches finally without waiting for
                    // the bind prompt.
                    PromptBindCurrentDeviceIfNeededAsync();
                }
                else
                {
                    // An error already written during the attempt, for example by
                    // OnCommunicationError, is kept instead of the generic message.
                    if (string.IsNullOrWhiteSpace(LastConnectionError))
                    {
                        LastConnectionError = GetLocalizedString("连接失败，请重新搜索后再试", "Connection failed. Search again and retry.");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text is appended to both language variants.
                LastConnectionError = GetLocalizedString("连接失败：" + ex.Message, "Connection failed: " + ex.Message);
            }
            finally
            {
                // Runs on success, failure and early return alike, so the search status never
                // lingers.
                DeviceSearchStatus = "";
                IsConnecting = false;
            }
        }

        // 断开连接
        [RelayCommand]
        public void Disconnect()
        {
            // The flag stays raised for the whole teardown, so errors the closing port raises can
            // be suppressed. It is lowered in finally even if the teardown throws.
            _isDisconnectingDevice = true;
            try
            {
                LastConnectionError = "";
                DeviceSearchStatus = "";
                // Pending V3 state is dropped, so data arriving late cannot attach to a
                // measurement from this connection.
                CancelPendingV3VisibilityRefresh();
                _pendingV3Measurement = null;
                _pendingV3Angles.Clear();
                // A measure command still in flight is finished, so the command session is not
                // left busy.
                if (_deviceCommandSession.IsInFlight)
                {
                    FinishMeasureCommand();
                }

                // Neither remote disconnect is awaited. The four remote flags are cleared right
                // away, not after the remote side confirms.
                _remoteGatewayService.DisconnectAsync();
                if (IsRemoteSessionConnected)
                {
                    _remoteDeviceClientService.DisconnectAsync();
                }
                IsRemoteGatewayConnected = false;
                IsRemoteGatewayConnecting = false;
                IsRemoteSessionConnected = false;
                IsRemoteSessionConnecting = false;
                // The local coordinator is disconnected after the remote links; the display state
                // is reset right after.
                _deviceConnectionCoordinator.Disconnect();
                ApplyDisconnectedDeviceState();
            }
            finally
            {
                _isDisconnectingDevice = false;
                // Runs after the flag is lowered, whether or not the teardown threw.
                RefreshCommonDeviceInfo();
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the UI state is updated. On connect,
        /// the serial number field shows the coordinator's port name, or the literal fallback when
        /// that is null.
        /// </summary>
        private void OnCommunicationConnectionChanged(bool isConnected)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsConnected = isConnected;
                if (isConnected)
                {
                    Device.IsConnected = true;
                    Device.Name = CurrentProductDisplayName;
                    Device.SerialNumber = _deviceConnectionCoordinator.PortName ?? "未知";
                }
                else
                {
                    ApplyDisconnectedDeviceState();
                }
                // Only the Colorimeter product keeps an event log, so other products just update
                // state.
                if (ActiveProductKind == Core.Products.ProductKind.Colorimeter)
                {
                    AddColorimeterEventLog("SYS", isConnected ? "色差仪串口连接已建立" : "色差仪串口连接已断开", isConnected ? "success" : "warning");
                }
            });
        }

        /// <summary>
        /// Errors that pass the suppression check become LastConnectionError, which the failure
        /// branch of ConnectAsync then keeps. Suppressed ones go only to the serial debug log.
        /// </summary>
        private void OnCommunicationError(string error)
        {
            InvokeOnApplicationDispatcher(() =>
            {
                if (ShouldSuppressDisconnectCommunicationError(error))
                {
                    DeviceCommunicationService.LogSerialDebug("Suppressed disconnect communication error: " + error);
                    return;
                }

                LastConnectionError = error;
                if (ActiveProductKind == Core.Products.ProductKind.Colorimeter)
                {
                    AddColorimeterEventLog("ERR", error, "error");
                }
            });
        }

        /// <summary>
        /// Shared by Disconnect and the connection-changed callback. It blanks the display fields
        /// and puts the angle selection back to the device capabilities.
        /// </summary>
        private void ApplyDisconnectedDeviceState()
        {
            IsConnected = false;
            Device.IsConnected = false;
            Device.Name = GetLocalizedString("未连接", "Disconnected");
            Device.Model = "---";
            Device.SerialNumber = "---";
            Device.BatteryLevel = 0;
            CurrentDevice.ModelName = "---";
            UseDeviceCapabilityAngles();
        }

        /// <summary>
        /// Suppression needs a non-empty error and either a disconnect in progress or no
        /// connection. An error arriving while connected and not disconnecting is never suppressed,
        /// whatever its text.
        /// </summary>
        private bool ShouldSuppressDisconnectCommunicationError(string error)
        {
            if (string.IsNullOrWhiteSpace(error)) return false;
            if (!_isDisconnectingDevice && IsConnected) return false;

            return IsDisconnectReceiveError(error);
        }

        /// <summary>
        /// The two receive-error texts are matched as prefixes. The null-reference and
        /// disposed-object texts are matched anywhere, in English or Chinese. Case is ignored
        /// throughout.
        /// </summary>
        private static bool IsDisconnectReceiveError(string error)
        {
            return error.StartsWith("接收数据错误", StringComparison.OrdinalIgnoreCase) ||
                   error.StartsWith("处理接收数据失败", StringComparison.OrdinalIgnoreCase) ||
                   error.Contains("Object reference not set", StringComparison.OrdinalIgnoreCase) ||
                   error.Contains("Cannot access a disposed object", StringComparison.OrdinalIgnoreCase) ||
                   error.Contains("未将对象引用设置", StringComparison.OrdinalIgnoreCase) ||
                   error.Contains("已释放", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// BeginInvoke queues the update without blocking the receiver. The model goes to both
        /// Device and CurrentDevice.
        /// </summary>
        private void OnModelReceived(string model)
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                Device.Model = model;
                CurrentDevice.ModelName = model;
            });
        }

        /// <summary>
        /// Dispatches on the frame's runtime type. Every branch then logs an RX entry at "success"
        /// level, even for a failed ack, and calls FinishMeasureCommand, so any frame ends the
        /// in-flight command.
        /// </summary>
        private void OnColorimeterFrameReceived(Core.Products.Colorimeter.ColorimeterParsedFrame frame)
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                if (frame is Core.Products.Colorimeter.ColorimeterDeviceInfoFrame deviceInfo)
                {
                    ApplyColorimeterDeviceInfo(deviceInfo);
                    // Built after ApplyColorimeterDeviceInfo, so each converted label sits next to
                    // its raw code.
                    ColorimeterDeviceInfoSummary =
                        $"产品={deviceInfo.ProductTypeCode} 色空间={ColorimeterColorSpace}({deviceInfo.ColorSpaceCode}) 光源={ColorimeterIlluminant}({deviceInfo.LightTypeCode}) 观察者={ColorimeterObserver}({deviceInfo.ObserverCode}) 公式={ColorimeterFormula}({deviceInfo.DeltaFormulaCode})";
                    ColorimeterLastFrameSummary = "已读取色差仪设备信息";
                }
                else if (frame is Core.Products.Colorimeter.ColorimeterMeasureFrame measurement)
                {
                    ApplyColorimeterMeasurement(measurement);
                }
                else if (frame is Core.Products.Colorimeter.ColorimeterAckFrame ack)
                {
                    // Ack kinds without their own case get the generic responded or failed text.
                    ColorimeterLastFrameSummary = ack.Kind switch
                    {
                        Core.Products.Colorimeter.ColorimeterFrameKind.CalibrationAck => ack.Success ? "校准完成" : "校准失败",
                        Core.Products.Colorimeter.ColorimeterFrameKind.CalibrationWriteAck => ack.Success ? "校准值写入完成" : "校准值写入失败",
                        Core.Products.Colorimeter.ColorimeterFrameKind.FactoryResetAck => ack.Success ? "恢复出厂完成" : "恢复出厂失败",
                        Core.Products.Colorimeter.ColorimeterFrameKind.SettingsAck => ack.Success ? "设置写入完成" : "设置写入失败",
                        _ => ack.Success ? "设备已响应" : "设备返回失败"
                    };
                }
                else if (frame is Core.Products.Colorimeter.ColorimeterCalibrationValueFrame calibration)
                {
                    ColorimeterLastFrameSummary = $"校准值 X={calibration.Calibration.X:F3} Y={calibration.Calibration.Y:F3} Z={calibration.Calibration.Z:F3}";
                }
                else
                {
                    ColorimeterLastFrameSummary = $"收到色差仪帧：{frame.Kind}";
                }
                AddColorimeterEventLog("RX", ColorimeterLastFrameSummary, "success");

                FinishMeasureCommand();
            });
        }

        /// <summary>
        /// The four main settings go through their label properties. The second illuminant is
        /// clamped to 0..24, and the second observer and language to 0..1; a raw 30 becomes 24, a
        /// raw -1 becomes 0. These backing fields are set directly, so their change notifications
        /// are raised by hand before persisting.
        /// </summary>
        private void ApplyColorimeterDeviceInfo(Core.Products.Colorimeter.ColorimeterDeviceInfoFrame deviceInfo)
        {
            ColorimeterColorSpace = ColorimeterColorSpaceLabelFromCode(deviceInfo.ColorSpaceCode);
            ColorimeterIlluminant = ColorimeterIlluminantLabelFromCode(deviceInfo.LightTypeCode);
            ColorimeterObserver = ColorimeterObserverLabelFromCode(deviceInfo.ObserverCode);
            ColorimeterFormula = ColorimeterFormulaLabelFromCode(deviceInfo.DeltaFormulaCode);
            _colorimeterSecondIlluminantCode = Math.Clamp(deviceInfo.SecondLightTypeCode, 0, 24);
            _colorimeterSecondObserverCode = Math.Clamp(deviceInfo.SecondObserverCode, 0, 1);
            _colorimeterLanguageCode = Math.Clamp(deviceInfo.LanguageCode, 0, 1);
            OnPropertyChanged(nameof(ColorimeterSecondIlluminant));
            OnPropertyChanged(nameof(ColorimeterSecondObserver));
            OnPropertyChanged(nameof(ColorimeterLanguage));
            RefreshColorimeterOperationsViewModel();
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        /// <summary>
        /// The retest target is looked up before any state changes. A standard frame becomes the
        /// stored standard color and clears the difference, so its record is built with a null
        /// difference. A sample frame becomes the sample color and is compared against the current
        /// standard.
        /// </summary>
        private void ApplyColorimeterMeasurement(Core.Products.Colorimeter.ColorimeterMeasureFrame measurement)
        {
            var computed = ColorimeterMeasurementRecordFactory.ComputeColor(measurement);
            var retestTarget = GetPendingColorimeterRetestTarget(measurement.SampleKind);
            ColorimeterX = measurement.Xyz.X;
            ColorimeterY = measurement.Xyz.Y;
            ColorimeterZ = measurement.Xyz.Z;

            if (measurement.SampleKind == Core.Products.Colorimeter.ColorimeterSampleKind.Standard)
            {
                _colorimeterStandardColor = computed;
                _colorimeterDifference = null;
            }
            else
            {
                _colorimeterSampleColor = computed;
                ComputeColorimeterDifference();
            }

            // The display name is the retest target's existing name, or a newly generated one.
            var result = ColorimeterMeasurementRecordFactory.Build(
                measurement,
                computed,
                _colorimeterDifference,
                ColorimeterFormula,
                ColorimeterIlluminantLabelFromCode(measurement.Light.LightTypeCode),
                ColorimeterObserverLabelFromCode(measurement.Light.ObserverCode),
                GetLocalizedString("标准样", "Standard"),
                GetLocalizedString("未判定", "Not evaluated"),
                GetLocalizedString("标准样", "Standard"),
                GetLocalizedString("样品", "Sample"),
                displayName: retestTarget?.Name ?? GenerateNextColorimeterMeasurementName(measurement.SampleKind));
            var item = result.Item;
            ColorimeterSpectrumSummary = result.SpectrumSummary;
            // For a retest, the result is copied into the existing item, which then acts as the
            // latest measurement. The pending retest is cleared so the next frame is new.
            // Otherwise the item goes to index 0, keeping the list newest first, which the
            // FirstOrDefault lookups elsewhere rely on.
            if (retestTarget != null)
            {
                retestTarget.ApplyRetestResult(item);
                item = retestTarget;
                _pendingColorimeterRetestMeasurement = null;
            }
            else
            {
                ColorimeterMeasurements.Insert(0, item);
            }
            LatestColorimeterMeasurement = item;
            ColorimeterHistory.SelectedMeasurement = item;
            // After a new standard, the difference is recomputed against the last sample color.
            // Since the latest item is now the standard, the newest sample in the list receives
            // the updated evaluation.
            if (measurement.SampleKind == Core.Products.Colorimeter.ColorimeterSampleKind.Standard)
            {
                ColorimeterStandardMeasurement = item;
                RefreshColorimeterDifference();
            }

            RefreshCommonQcViewModels();
            ColorimeterLastFrameSummary = result.LastFrameSummary;
            RefreshColorimeterSpectrumBars();
            SaveActiveProjectState();
            AutoSaveWorkspace();
            NotifyColorimeterColorProperties();
            // Runs last, once the item, summaries and saved state all reflect this measurement.
            CaptureInputBridgeMeasurement();
        }

        /// <summary>
        /// A pending retest item is used only while it is still in the list and its type matches
        /// the frame. For example, a pending "sample" item meeting a standard frame is cleared and
        /// null is returned, so the frame is added as a new measurement.
        /// </summary>
        private ColorimeterMeasurementItem? GetPendingColorimeterRetestTarget(Core.Products.Colorimeter.ColorimeterSampleKind sampleKind)
        {
            if (_pendingColorimeterRetestMeasurement == null) return null;

            var expectedType = sampleKind == Core.Products.Colorimeter.ColorimeterSampleKind.Standard ? "standard" : "sample";
            if (!ColorimeterMeasurements.Contains(_pendingColorimeterRetestMeasurement) ||
                !string.Equals(_pendingColorimeterRetestMeasurement.Type, expectedType, StringComparison.OrdinalIgnoreCase))
            {
                _pendingColorimeterRetestMeasurement = null;
                return null;
            }

            return _pendingColorimeterRetestMeasurement;
        }

        /// <summary>
        /// With no active project, the seed is empty and the generator works from the existing list
        /// alone.
        /// </summary>
        private string GenerateNextColorimeterMeasurementName(Core.Products.Colorimeter.ColorimeterSampleKind sampleKind)
        {
            var isStandard = sampleKind == Core.Products.Colorimeter.ColorimeterSampleKind.Standard;
            var type = isStandard ? "standard" : "sample";

            var runtimeState = ActiveProject == null ? null : GetOrCreateProjectState(ActiveProject);
            var seedName = (isStandard ? runtimeState?.ColorimeterStandardNameSeed : runtimeState?.ColorimeterSampleNameSeed) ?? "";

            return ColorimeterMeasurementNameGenerator.GenerateName(ColorimeterMeasurements, type, seedName);
        }

        /// <summary>
        /// Returns the name of the first item of that type, which is the newest given insertion at
        /// index 0. Returns an empty string when there is none.
        /// </summary>
        private string InferColorimeterNameSeed(string type)
        {
            return ColorimeterMeasurements.FirstOrDefault(item => string.Equals(item.Type, type, StringComparison.OrdinalIgnoreCase))?.Name ?? "";
        }

        /// <summary>
        /// A seed is learned only when a project is active, the name is non-blank, and the name
        /// differs ordinally from the previous one. Any type other than "standard" updates the
        /// sample seed.
        /// </summary>
        private void LearnColorimeterNameSeed(ColorimeterMeasurementItem measurement, string previousName)
        {
            if (ActiveProject == null ||
                string.IsNullOrWhiteSpace(measurement.Name) ||
                string.Equals(measurement.Name, previousName, StringComparison.Ordinal))
            {
                return;
            }

            var runtimeState = GetOrCreateProjectState(ActiveProject);
            if (string.Equals(measurement.Type, "standard", StringComparison.OrdinalIgnoreCase))
            {
                runtimeState.ColorimeterStandardNameSeed = measurement.Name;
            }
            else
            {
                runtimeState.ColorimeterSampleNameSeed = measurement.Name;
            }
        }

        /// <summary>
        /// Raises change notifications for every derived color summary and brush, then refreshes
        /// the QC view model.
        /// </summary>
        private void NotifyColorimeterColorProperties()
        {
            OnPropertyChanged(nameof(HasColorimeterMeasurements));
            OnPropertyChanged(nameof(ColorimeterStandardSummary));
            OnPropertyChanged(nameof(ColorimeterSampleSummary));
            OnPropertyChanged(nameof(ColorimeterLabSummary));
            OnPropertyChanged(nameof(ColorimeterLchSummary));
            OnPropertyChanged(nameof(ColorimeterHex));
            OnPropertyChanged(nameof(ColorimeterStandardHex));
            OnPropertyChanged(nameof(ColorimeterStandardColorBrush));
            OnPropertyChanged(nameof(ColorimeterSampleColorBrush));
            OnPropertyChanged(nameof(ColorimeterDeltaSummary));
            OnPropertyChanged(nameof(ColorimeterStatusText));
            OnPropertyChanged(nameof(ColorimeterStatusBrush));
            RefreshColorimeterQcViewModel();
        }

        /// <summary>
        /// Recomputes the difference and then writes it onto a sample item;
        /// ComputeColorimeterDifference alone only sets the field.
        /// </summary>
        private void RefreshColorimeterDifference()
        {
            ComputeColorimeterDifference();
            UpdateLatestColorimeterSampleEvaluation();
        }

        // 新样品只算自己的色差，不改写之前样品的判定
        private void ComputeColorimeterDifference()
        {
            // The result stays null unless both a standard and a sample color exist. It uses the
            // tolerance and formula current at call time.
            _colorimeterDifference = _colorimeterStandardColor != null && _colorimeterSampleColor != null
                ? ColorimetryCalculator.Compare(_colorimeterStandardColor, _colorimeterSampleColor, ColorimeterTolerance, ColorimeterFormula)
                : null;
        }

        /// <summary>
        /// Targets the latest item if it is a sample, else the newest sample in the list. It writes
        /// the PASS/FAIL status, formula and all delta values, then notifies once.
        /// </summary>
        private void UpdateLatestColorimeterSampleEvaluation()
        {
            if (_colorimeterDifference == null) return;

            var sampleItem = LatestColorimeterMeasurement?.Type == "sample"
                ? LatestColorimeterMeasurement
                : ColorimeterMeasurements.FirstOrDefault(item => item.Type == "sample");
            if (sampleItem == null) return;

            sampleItem.Formula = ColorimeterFormula;
            sampleItem.Status = _colorimeterDifference.IsPass ? "PASS" : "FAIL";
            sampleItem.DeltaL = _colorimeterDifference.DeltaL;
            sampleItem.DeltaA = _colorimeterDifference.DeltaA;
            sampleItem.DeltaB = _colorimeterDifference.DeltaB;
            sampleItem.DeltaE76 = _colorimeterDifference.DeltaE76;
            sampleItem.DeltaE00 = _colorimeterDifference.DeltaE00;
            sampleItem.DeltaECmc = _colorimeterDifference.DeltaECmc;
            sampleItem.DeltaE94 = _colorimeterDifference.DeltaE94;
            sampleItem.NotifyEvaluationChanged();
        }

        /// <summary>
        /// Called off the UI thread, the method re-posts itself to the dispatcher. When there is no
        /// application or dispatcher, it runs on the caller's thread.
        /// </summary>
        private void AddColorimeterEventLog(string direction, string message, string level = "info")
        {
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(() => AddColorimeterEventLog(direction, message, level));
                return;
            }

            ColorimeterEventLogs.Insert(0, new ColorimeterEventLogItem
            {
                Time = DateTime.Now.ToString("HH:mm:ss.fff"),
                Direction = direction,
                Message = message,
                Level = level
            });
            // Entries are newest first, so trimming from the end keeps at most the 80 most recent.
            while (ColorimeterEventLogs.Count > 80)
                ColorimeterEventLogs.RemoveAt(ColorimeterEventLogs.Count - 1);
            OnPropertyChanged(nameof(HasColorimeterEventLogs));
            ColorimeterDevice.RefreshEventLogState();
        }

        /// <summary>
        /// The sample side uses the same latest-or-newest-sample rule as the evaluation. The fitted
        /// curves are built from the raw spectra and are empty when a side has no data.
        /// </summary>
        private void RefreshColorimeterSpectrumBars()
        {
            var latestSpectrumItem = LatestColorimeterMeasurement?.Type == "sample"
                ? LatestColorimeterMeasurement
                : ColorimeterMeasurements.FirstOrDefault(item => item.Type == "sample");
            var standardSpectrumItem = ColorimeterStandardMeasurement;
            var standard = standardSpectrumItem?.Spectrum.ToList() ?? new System.Collections.Generic.List<double>();
            var sample = latestSpectrumItem?.Spectrum.ToList() ?? new System.Collections.Generic.List<double>();
            ColorimeterStandardSpectrumValues = new System.Collections.ObjectModel.ObservableCollection<double>(
                standard.Count == 0 ? Array.Empty<double>() : ColorimeterSpectrumCurve.Build(standard, null, "default-android-white-board").FittedReflectance);
            ColorimeterSampleSpectrumValues = new System.Collections.ObjectModel.ObservableCollection<double>(
                sample.Count == 0 ? Array.Empty<double>() : ColorimeterSpectrumCurve.Build(sample, null, "default-android-white-board").FittedReflectance);
            // DefaultIfEmpty(0) keeps Max from throwing when both spectra are empty. With max at
            // or below 0, the bars are cleared, but the fitted curves above are already set.
            var max = standard.Concat(sample).DefaultIfEmpty(0).Max();
            if (max <= 0)
            {
                ColorimeterSpectrumBars = new System.Collections.ObjectModel.ObservableCollection<ColorimeterSpectrumBarItem>();
                return;
            }
            var bars = new System.Collections.ObjectModel.ObservableCollection<ColorimeterSpectrumBarItem>();
            // Exactly 8 channels, F1 to F8, are drawn; missing values count as 0. Heights scale to
            // a max shared by both sides, up to 92, with a floor of 4. With max 80, a value of 40
            // gives 46, and a value of 2 gives 2.3, raised to 4. Non-positive values show "-".
            for (var i = 0; i < 8; i++)
            {
                double standardValue = i < standard.Count ? standard[i] : 0;
                double sampleValue = i < sample.Count ? sample[i] : 0;
                bars.Add(new ColorimeterSpectrumBarItem
                {
                    Channel = $"F{i + 1}",
                    StandardValueText = standardValue <= 0 ? "-" : standardValue.ToString("F1", CultureInfo.InvariantCulture),
                    SampleValueText = sampleValue <= 0 ? "-" : sampleValue.ToString("F1", CultureInfo.InvariantCulture),
                    StandardHeight = standardValue <= 0 ? 4 : Math.Max(4, standardValue / max * 92),
                    SampleHeight = sampleValue <= 0 ? 4 : Math.Max(4, sampleValue / max * 92)
                });
            }
            ColorimeterSpectrumBars = bars;
        }

        /// <summary>
        /// Formats XYZ and Lab to three decimals, followed by the RGB hex.
        /// </summary>
        private static string FormatComputedColor(Core.Products.Colorimeter.ColorimeterComputedColor color)
        {
            return $"XYZ=({color.Xyz.X:F3}, {color.Xyz.Y:F3}, {color.Xyz.Z:F3})  Lab=({color.Lab.L:F3}, {color.Lab.A:F3}, {color.Lab.B:F3})  {color.Rgb.Hex}";
        }

        /// <summary>
        /// Rebuilds the in-memory standard and sample colors from stored items, then recomputes the
        /// difference and rewrites the chosen sample's evaluation from them. It restores the
        /// readouts of the latest item before refreshing the bars and notifications.
        /// </summary>
        private void RestoreColorimeterComputedState()
        {
            var latestSpectrumItem = LatestColorimeterMeasurement?.Type == "sample"
                ? LatestColorimeterMeasurement
                : ColorimeterMeasurements.FirstOrDefault(item => item.Type == "sample");

            _colorimeterStandardColor = ColorimeterStandardMeasurement == null ? null : ToComputedColor(ColorimeterStandardMeasurement);
            _colorimeterSampleColor = latestSpectrumItem == null ? null : ToComputedColor(latestSpectrumItem);
            RefreshColorimeterDifference();
            if (LatestColorimeterMeasurement != null)
            {
                ColorimeterX = LatestColorimeterMeasurement.X;
                ColorimeterY = LatestColorimeterMeasurement.Y;
                ColorimeterZ = LatestColorimeterMeasurement.Z;
                ColorimeterSpectrumSummary = LatestColorimeterMeasurement.Spectrum.Count == 0
                    ? "-"
                    : string.Join(" / ", LatestColorimeterMeasurement.Spectrum.Select(value => value.ToString("F1", CultureInfo.InvariantCulture)));
                ColorimeterLastFrameSummary = $"{LatestColorimeterMeasurement.TypeText} {LatestColorimeterMeasurement.Name} {LatestColorimeterMeasurement.Status}";
            }
            RefreshColorimeterSpectrumBars();
            NotifyColorimeterColorProperties();
        }

        /// <summary>
        /// Only the hex string is carried into the RGB value; its numeric channels are zero. LCh
        /// reuses the item's L with C and H.
        /// </summary>
        private static Core.Products.Colorimeter.ColorimeterComputedColor ToComputedColor(ColorimeterMeasurementItem item)
        {
            return new Core.Products.Colorimeter.ColorimeterComputedColor(
                new Core.Products.Colorimeter.ColorimeterXyz(item.X, item.Y, item.Z),
                new Core.Products.Colorimeter.ColorimeterLab(item.L, item.A, item.B),
                new Core.Products.Colorimeter.ColorimeterLch(item.L, item.C, item.H),
                new Core.Products.Colorimeter.ColorimeterRgb(0, 0, 0, item.Hex));
        }

        // IRecipient 接口实现
        public void Receive(DeviceIdentifiedMessage message)
        {
            // The display name falls back to the model. The serial number is overwritten only when
            // the message carries one. A model missing from the database enables all three angles
            // before the capability angles are applied.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                var deviceModel = message.ModelName;
                Device.Model = deviceModel;
                Device.Name = string.IsNullOrWhiteSpace(message.DisplayName) ? deviceModel : message.DisplayName;
                if (!string.IsNullOrWhiteSpace(message.SerialNumber))
                {
                    Device.SerialNumber = message.SerialNumber;
                }
                CurrentDevice.ModelName = deviceModel;

                if (DeviceModelDatabase.TryGetValue(deviceModel, out var capabilities))
                {
                    CurrentDevice.Has20Degree = capabilities.Has20;
                    CurrentDevice.Has60Degree = capabilities.Has60;
                    CurrentDevice.Has85Degree = capabilities.Has85;
                }
                else
                {
                    CurrentDevice.Has20Degree = true;
                    CurrentDevice.Has60Degree = true;
                    CurrentDevice.Has85Degree = true;
                }

                UseDeviceCapabilityAngles();
            });
        }
    }
}
