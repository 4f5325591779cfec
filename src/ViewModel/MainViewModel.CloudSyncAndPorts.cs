/*
 * Handles sign-out, cloud sync and device discovery for the main view model. SyncNowAsync first
 * downloads cloud history and merges it into the per-project runtime state, creating projects and
 * measurement items as needed. It then uploads a workspace snapshot, copies the CloudIds assigned
 * by the upload back onto the live projects and items, and auto-saves. AuthStatus moves from
 * Syncing to SignedIn or SyncFailed, and LastSyncMessage carries the outcome text. Device refresh
 * probes the USB serial ports one by one, then appends Bluetooth LE devices and restores or picks
 * a selection. Each list entry is a DevicePortOption whose display name comes from the probe
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

#nullable enable

namespace 光泽度Pro.ViewModel;

/// <summary>
/// 主视图模型 - 管理主窗口的数据和命令
/// </summary>
public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable,
    CommunityToolkit.Mvvm.Messaging.IRecipient<Core.Messages.GlossDataMessage>,
    CommunityToolkit.Mvvm.Messaging.IRecipient<Core.Messages.TransmittanceDataMessage>,
    CommunityToolkit.Mvvm.Messaging.IRecipient<Core.Messages.TransmittanceDeviceInfoMessage>,
    CommunityToolkit.Mvvm.Messaging.IRecipient<Core.Messages.DeviceIdentifiedMessage>
{
    #region 登录/同步方法

    /// <summary>退出当前账号，并停止远程网关/客户端连接。</summary>
    public async Task SignOutAsync()
    {
        // Remote links are closed and their flags cleared before the account is signed out; if any
        // awaited call throws, the account fields below are left as they were.
        await _remoteGatewayService.DisconnectAsync();
        await _remoteDeviceClientService.DisconnectAsync();
        IsRemoteGatewayConnected = false;
        IsRemoteSessionConnected = false;
        await _authService.SignOutAsync();
        CurrentUser = null;
        MyDevices.Clear();
        SelectedRemoteDevice = null;
        AuthStatus = Model.AuthStatus.SignedOut;
        LastAuthError = "";
        LastSyncMessage = "";
        RemoteDeviceStatusMessage = "";
    }

    /// <summary>执行一次完整同步：拉取云端记录 → 合并 → 上传本地工作区</summary>
    public async Task<Service.SyncResult> SyncNowAsync()
    {
        if (CurrentUser is null)
        {
            LastSyncMessage = GetLocalizedString("请先登录后再同步", "Sign in before syncing");
            return Service.SyncResult.Failure(LastSyncMessage);
        }

        LastSyncMessage = "";
        AuthStatus = Model.AuthStatus.Syncing;

        // If the user cannot be prepared, the method returns a failure carrying whatever
        // LastSyncMessage holds at that point, which was cleared just above.
        if (!await EnsureCurrentUserReadyForSyncAsync())
        {
            return Service.SyncResult.Failure(LastSyncMessage);
        }

        // Downloading before uploading means the merged cloud records are already inside the
        // workspace snapshot that gets uploaded.
        var downloadResult = await _syncService.DownloadHistoryAsync(CurrentUser);
        if (!downloadResult.IsSuccess)
        {
            LastSyncMessage = downloadResult.Message;
            AuthStatus = Model.AuthStatus.SyncFailed;
            return Service.SyncResult.Failure(LastSyncMessage);
        }

        // Counts only newly inserted records; records already present locally just receive their
        // CloudId.
        var downloadedCount = MergeCloudHistoryRecords(downloadResult.Records);
        var workspace = CreateWorkspaceData();
        var result = await _syncService.UploadWorkspaceAsync(CurrentUser, workspace);
        if (result.IsSuccess)
        {
            // 必须把 workspace 里的 CloudId 写回 MainViewModel 自身的 Project/Measurement/Standard
            ApplyCloudIdsFromWorkspace(workspace);
            // Falls back to the current time when the upload did not stamp the workspace.
            LastSyncedAt = workspace.LastSyncedAt ?? DateTime.Now;
            LastSyncMessage = GetLocalizedString(
                $"同步完成：拉取 {downloadedCount} 条，{result.Message}",
                $"Sync complete: downloaded {downloadedCount}, {result.Message}");
            AuthStatus = Model.AuthStatus.SignedIn;
            AutoSaveWorkspace();
        }
        else
        {
            LastSyncMessage = result.Message;
            AuthStatus = Model.AuthStatus.SyncFailed;
        }

        return result;
    }

    /// <summary>把 workspace 里上传成功回写出来的 CloudId 映射回 MainViewModel 的 Project/Measurement/Standard</summary>
    private void ApplyCloudIdsFromWorkspace(Service.WorkspaceData workspace)
    {
        // Projects are matched by local Id; snapshot projects that no longer exist in the view
        // model are skipped.
        foreach (var projectData in workspace.Projects)
        {
            var vmProject = Projects.FirstOrDefault(p => p.Id == projectData.Id);
            if (vmProject is null)
            {
                continue;
            }
            vmProject.CloudId = projectData.CloudId;

            var state = GetOrCreateProjectState(vmProject);
            ApplyMeasurementCloudIds(state.Standards, projectData.Standards);
            ApplyMeasurementCloudIds(state.Measurements, projectData.Measurements);
        }
    }

    private static void ApplyMeasurementCloudIds(
        IEnumerable<MeasurementItem> items,
        IEnumerable<Service.MeasurementData> dataItems)
    {
        // Entries with a blank Id or CloudId are dropped. Keys compare case-sensitively, and two
        // data items with the same Id make ToDictionary throw.
        var cloudIds = dataItems
            .Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.CloudId))
            .ToDictionary(item => item.Id, item => item.CloudId, StringComparer.Ordinal);
        foreach (var item in items)
        {
            if (cloudIds.TryGetValue(item.Id, out var cloudId))
            {
                item.CloudId = cloudId;
            }
        }
    }

    /// <summary>
    /// Inserts cloud records that are not yet known into each project's Standards or Measurements
    /// and returns how many were added.
    /// </summary>
    private int MergeCloudHistoryRecords(IReadOnlyList<Service.CloudHistoryRecord> records)
    {
        // An empty download changes nothing: the active state is not saved and no view is
        // refreshed.
        if (records.Count == 0)
        {
            return 0;
        }

        // 保存当前激活项目的 Measurements/Standards 到 _projectStates，
        // 防止下面的刷新把云端记录追到错误的集合中（新增项目时尤其重要）
        SaveActiveProjectState();

        var added = 0;
        var activeProjectChanged = false;
        foreach (var record in records)
        {
            // Records without an id cannot be matched later, so they are ignored.
            if (string.IsNullOrWhiteSpace(record.RecordId))
            {
                continue;
            }

            var project = FindOrCreateCloudProject(record);
            var state = GetOrCreateProjectState(project);
            // 云端的标准品记录归入 Standards，其余归入 Measurements
            var target = string.Equals(record.MeasurementType, "standard", StringComparison.OrdinalIgnoreCase)
                ? state.Standards
                : state.Measurements;
            // An item matches when either its local Id or its CloudId equals the record id,
            // ignoring case, so items uploaded earlier are not duplicated when they come back
            // down.
            var existing = target.FirstOrDefault(item =>
                string.Equals(item.Id, record.RecordId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.CloudId, record.RecordId, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                existing.CloudId = record.RecordId;  // 回填 CloudId
                continue;
            }

            // Inserting at index 0 puts new records at the top, so the last record in the download
            // ends up first.
            target.Insert(0, ToMeasurementItem(record));
            added++;
            // A change to the active project has to be reloaded from _projectStates into the bound
            // collections; otherwise refreshing the history view is enough.
            if (project.IsActive)
            {
                activeProjectChanged = true;
            }
        }

        if (added > 0)
        {
            if (activeProjectChanged)
            {
                LoadActiveProjectState();
            }
            else
            {
                RefreshHistoryView(false);
            }
            OnPropertyChanged(nameof(Projects));
            OnPropertyChanged(nameof(ActiveProject));
        }

        return added;
    }

    private Model.ProjectItem FindOrCreateCloudProject(Service.CloudHistoryRecord record)
    {
        // Records without a group all fall into the fixed "legacy_cloud_gloss" project.
        var groupId = FirstNonEmpty(record.GroupId, "legacy_cloud_gloss");
        var existing = Projects.FirstOrDefault(project =>
            string.Equals(project.Id, groupId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(project.CloudId, groupId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // Only a project still carrying the placeholder name in the current language is
            // renamed to the cloud group name.
            if (!string.IsNullOrWhiteSpace(record.GroupName) &&
                string.Equals(existing.Name, GetLocalizedString("云端未分组", "Cloud Ungrouped"), StringComparison.Ordinal))
            {
                existing.Name = record.GroupName;
            }
            existing.CloudId = groupId;  // 确保字符串 ID 分组也带上云端 ID
            return existing;
        }

        // The new project becomes active only when no project is active, for example on the first
        // sync into an empty list.
        var shouldActivate = Projects.Count == 0 || Projects.All(project => !project.IsActive);
        var imported = new Model.ProjectItem(
            FirstNonEmpty(record.GroupName, GetLocalizedString("云端未分组", "Cloud Ungrouped")),
            shouldActivate,
            groupId)
        {
            CloudId = groupId,
            CreatedDate = ParseCloudDate(record.GroupDate, record.MeasuredAt),
            Description = GetLocalizedString("从云端历史同步创建", "Created from cloud history")
        };
        Projects.Add(imported);
        // A fresh runtime state with an empty latest measurement is registered; it replaces any
        // state already stored under this Id.
        _projectStates[imported.Id] = new ProjectRuntimeState
        {
            LatestMeasurement = CreateEmptyMeasurement()
        };
        return imported;
    }

    private MeasurementItem ToMeasurementItem(Service.CloudHistoryRecord record)
    {
        // A parsable time is rewritten as yyyy-MM-dd HH:mm:ss, and the same string feeds the
        // fallback name; an unparsable value is kept as it came.
        var timestamp = NormalizeCloudTimestamp(record.MeasuredAt);
        return new MeasurementItem
        {
            Id = record.RecordId,
            CloudId = record.RecordId,
            Name = FirstNonEmpty(record.SampleName, GetLocalizedString("云端记录 " + timestamp, "Cloud record " + timestamp)),
            Timestamp = timestamp,
            Angle20 = record.Angle20,
            Angle60 = record.Angle60,
            Angle85 = record.Angle85,
            Type = string.Equals(record.MeasurementType, "standard", StringComparison.OrdinalIgnoreCase) ? "standard" : "sample",
            Status = NormalizeCloudStatusForUi(record.Status),
            Status20 = NormalizeCloudStatusForUi(record.Status20),
            Status60 = NormalizeCloudStatusForUi(record.Status60),
            Status85 = NormalizeCloudStatusForUi(record.Status85),
            Tolerance20 = record.Tolerance20,
            Tolerance60 = record.Tolerance60,
            Tolerance85 = record.Tolerance85
        };
    }

    private static DateTime ParseCloudDate(string groupDate, string measuredAt)
    {
        // GroupDate is preferred over MeasuredAt; if neither parses, the current time is used.
        return DateTime.TryParse(
                   FirstNonEmpty(groupDate, measuredAt),
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeLocal,
                   out var parsed)
            ? parsed
            : DateTime.Now;
    }

    private static string NormalizeCloudTimestamp(string value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// Only the exact lowercase "pass" and "fail" survive; anything else, including "PASS", becomes
    /// empty.
    /// </summary>
    private static string NormalizeCloudStatusForUi(string value)
    {
        return value switch
        {
            "pass" => "pass",
            "fail" => "fail",
            _ => ""
        };
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first value that is not blank, or an empty string when all are blank.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>
    /// A null user gives "QC". Otherwise the first character of the trimmed display name (or the
    /// email when the name is blank) is upper-cased, so " alice" gives "A"; a user with neither
    /// gives "U".
    /// </summary>
    private static string GetUserInitials(Model.UserSession? user)
    {
        if (user is null)
        {
            return "QC";
        }

        var value = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : user.Email;
        if (string.IsNullOrWhiteSpace(value))
        {
            return "U";
        }

        return value.Trim()[0].ToString().ToUpperInvariant();
    }

    #endregion

    public void RefreshPorts() => _ = RefreshPortsAsync();

    private async Task RefreshPortsSequentialAsync()
    {
        // Ports are not rescanned while a device is connected.
        if (IsConnected)
        {
            return;
        }

        IsScanningDevices = true;
        LastConnectionError = "";
        DeviceSearchStatus = "";
        try
        {
            DeviceSearchStatus = GetLocalizedString("正在列出 USB 端口", "Listing USB ports");
            // GetPortSortKey orders COM ports numerically, with non-COM names and then COM1 last.
            var ports = DeviceConnectionCoordinator.GetAvailablePorts()
                .OrderBy(GetPortSortKey)
                .ToArray();
            // The selection key is captured before the list is cleared so it can be restored after
            // the rescan.
            var previousSelection = SelectedPort?.SelectionKey;

            AvailablePorts.Clear();
            foreach (var port in ports)
            {
                // COM1 is never listed or probed.
                if (port.Equals("COM1", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                DeviceSearchStatus = GetLocalizedString($"正在识别 USB 端口 {port} ({SelectedBaudRate})", $"Identifying USB port {port} ({SelectedBaudRate})");
                // Ports are probed one at a time, each with UsbSearchProbeTimeoutMs at the
                // selected baud rate; a null result gives an "unidentified" entry instead of
                // dropping the port.
                var probeResult = await DeviceConnectionCoordinator.TryIdentifyAnyUsbDeviceAsync(port, SelectedBaudRate, UsbSearchProbeTimeoutMs, ActiveProductKind);
                if (probeResult != null)
                {
                    AvailablePorts.Add(CreateDevicePortOption(port, probeResult));
                }
                else
                {
                    AvailablePorts.Add(CreateDevicePortOption(port));
                }
                // The UI is notified and given a turn after each port, so entries appear one by
                // one during a slow scan.
                NotifyDeviceListChanged();
                await Task.Yield();
            }

            // The selection is restored after the USB pass so a USB device can be chosen before
            // the Bluetooth scan finishes.
            RefreshSelectedDevice(previousSelection);
            NotifyDeviceListChanged();
            await Task.Yield();

            DeviceSearchStatus = GetLocalizedString("正在搜索蓝牙广播", "Scanning Bluetooth advertisements");
            await Task.Yield();

            var bleDevices = await DeviceConnectionCoordinator.GetAvailableBluetoothDevicesAsync();
            foreach (var bleDevice in bleDevices)
            {
                // Bluetooth devices already listed under the same Id are not added twice.
                if (!AvailablePorts.Any(p => p.Kind == Core.Services.DeviceTransportKind.BluetoothLe && p.PortName == bleDevice.Id))
                {
                    AvailablePorts.Add(CreateBluetoothDeviceOption(bleDevice));
                }
            }
            // Restored again so a previously selected Bluetooth device is found once it is listed.
            RefreshSelectedDevice(previousSelection);

            var usbCount = AvailablePorts.Count(p => p.Kind == Core.Services.DeviceTransportKind.UsbSerial);
            var bleCount = AvailablePorts.Count(p => p.Kind == Core.Services.DeviceTransportKind.BluetoothLe);
            DeviceSearchStatus = AvailablePorts.Count > 0
                ? GetLocalizedString($"搜索完成：USB {usbCount} 个，蓝牙 {bleCount} 个。选择设备后点击连接。", $"Search complete: {usbCount} USB, {bleCount} Bluetooth. Select a device and connect.")
                : GetLocalizedString("未发现设备", "No device found");
        }
        catch (Exception ex)
        {
            // Entries added before the failure stay in the list; only the error text is set.
            LastConnectionError = GetLocalizedString("搜索设备失败：" + ex.Message, "Device search failed: " + ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the list is always published and the scanning
            // flag always cleared.
            NotifyDeviceListChanged();
            IsScanningDevices = false;
        }
    }

    private void RefreshSelectedDevice(string? previousSelection)
    {
        if (AvailablePorts.Count > 0)
        {
            if (!string.IsNullOrEmpty(previousSelection))
            {
                SelectedPort = AvailablePorts.FirstOrDefault(p =>
                    p.SelectionKey.Equals(previousSelection, StringComparison.OrdinalIgnoreCase));
            }

            // If the previous key is not found, SelectedPort becomes null above and the fallback
            // applies: first a USB device with a model name, then any entry other than COM1, then
            // the first entry.
            SelectedPort ??= AvailablePorts.FirstOrDefault(p =>
                                 p.Kind == Core.Services.DeviceTransportKind.UsbSerial && !string.IsNullOrWhiteSpace(p.ModelName))
                             ?? AvailablePorts.FirstOrDefault(p =>
                                 !p.PortName.Equals("COM1", StringComparison.OrdinalIgnoreCase))
                             ?? AvailablePorts[0];
        }
        else
        {
            SelectedPort = null;
        }
    }

    private void NotifyDeviceListChanged()
    {
        OnPropertyChanged(nameof(AvailablePorts));
        OnPropertyChanged(nameof(HasAvailablePorts));
        OnPropertyChanged(nameof(ConnectionStatusText));
        OnPropertyChanged(nameof(ConnectionHintText));
        OnPropertyChanged(nameof(StartupStatusTitle));
        OnPropertyChanged(nameof(StartupStatusDetail));
        RefreshShellViewModel();
    }

    private DevicePortOption CreateDevicePortOption(string portName)
    {
        var displayName = GetLocalizedString("未识别 USB 串口 (" + portName + ")", "Unidentified USB serial (" + portName + ")");
        var detail = GetLocalizedString("连接时将自动重试识别光泽度仪/色差仪", "Auto-identifies gloss/colorimeter on connect");
        // Unprobed or unrecognised ports carry an Unknown product kind, an empty model and serial,
        // and no probe result.
        return new DevicePortOption(Core.Services.DeviceTransportKind.UsbSerial, portName, displayName, detail, "", "", Core.Products.ProductKind.Unknown, null);
    }

    private DevicePortOption CreateDevicePortOption(string portName, Core.Products.ProductKind productKind)
    {
        var definition = Core.Products.ProductRegistry.Get(productKind);
        var displayName = (CurrentLanguage == "zh" ? definition.DisplayNameZh : definition.DisplayNameEn) + " (" + portName + ")";
        var detail = GetLocalizedString("USB 串口，连接后读取设备信息", "USB serial port, read device info after connecting");
        return new DevicePortOption(Core.Services.DeviceTransportKind.UsbSerial, portName, displayName, detail, "", "", productKind, null);
    }

    private DevicePortOption CreateDevicePortOption(string portName, Core.Products.ProductProbeResult probeResult)
    {
        // The probe's model name wins; if it is blank, the localized product name is used.
        var displayName = string.IsNullOrWhiteSpace(probeResult.ModelName)
            ? GetProductDisplayName(probeResult.ProductKind)
            : probeResult.ModelName;
        var serialNumber = probeResult.SerialNumber;
        var optionDisplayName = BuildProbeDisplayName(displayName, serialNumber, probeResult.DisplayName);
        var detail = GetLocalizedString($"已识别 USB 设备：{probeResult.MatchedRule}", $"Identified USB device: {probeResult.MatchedRule}");

        // For colorimeters the factory product name and serial from the raw properties replace the
        // probe's names; for example, name X and serial 123 give "X-123".
        if (probeResult.ProductKind == Core.Products.ProductKind.Colorimeter)
        {
            var factoryProductName = GetRawProbeValue(probeResult, "factoryProductName");
            var factorySerialNumber = GetRawProbeValue(probeResult, "factorySerialNumber");
            var hasProductName = !string.IsNullOrWhiteSpace(factoryProductName);
            var hasSerialNumber = !string.IsNullOrWhiteSpace(factorySerialNumber);

            if (hasProductName || hasSerialNumber)
            {
                displayName = hasProductName
                    ? factoryProductName
                    : GetProductDisplayName(Core.Products.ProductKind.Colorimeter);
                serialNumber = factorySerialNumber;
                optionDisplayName = hasSerialNumber ? $"{displayName}-{factorySerialNumber}" : displayName;
                detail = GetLocalizedString($"已读取产品名称/序列号：{optionDisplayName}", $"Read product name/serial number: {optionDisplayName}");
            }
            else
            {
                // Without factory data the generic colorimeter name is shown and the serial is
                // cleared; the probe's model name appears only in the detail text.
                var identifiedByCapability = string.IsNullOrWhiteSpace(probeResult.ModelName)
                    ? ""
                    : probeResult.ModelName;
                displayName = GetProductDisplayName(Core.Products.ProductKind.Colorimeter);
                serialNumber = "";
                optionDisplayName = displayName;
                detail = string.IsNullOrWhiteSpace(identifiedByCapability)
                    ? GetLocalizedString("已识别色差仪，但尚未读取到产品名称/序列号", "Identified colorimeter, but product name/serial number was not read")
                    : GetLocalizedString($"已识别色差仪类型：{identifiedByCapability}；尚未读取到产品名称/序列号", $"Identified colorimeter type: {identifiedByCapability}; product name/serial number was not read");
            }
        }

        // The serial is appended only if it is not already in the name, and then the port suffix
        // is added, giving for example "X-123 (COM3)".
        optionDisplayName = BuildProbeDisplayName(displayName, serialNumber, optionDisplayName);
        optionDisplayName = AppendPortSuffix(optionDisplayName, portName);
        return new DevicePortOption(Core.Services.DeviceTransportKind.UsbSerial, portName, optionDisplayName, detail, displayName, serialNumber, probeResult.ProductKind, probeResult);
    }

    private static string BuildProbeDisplayName(string modelName, string serialNumber, string preferredDisplayName)
    {
        // A preferred display name wins over the model name. The serial is appended with a dash
        // unless the name already contains it (ignoring case), so "Meter" with serial "42" gives
        // "Meter-42".
        var baseName = string.IsNullOrWhiteSpace(preferredDisplayName) ? modelName.Trim() : preferredDisplayName.Trim();
        var serial = serialNumber.Trim();

        if (string.IsNullOrWhiteSpace(serial) || baseName.Contains(serial, StringComparison.OrdinalIgnoreCase))
        {
            return baseName;
        }

        return baseName + "-" + serial;
    }

    private static string AppendPortSuffix(string displayName, string portName)
    {
        var suffix = "(" + portName + ")";
        // Skips the suffix if the name already ends up containing "(port)", so it is never
        // doubled.
        if (displayName.Contains(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return displayName;
        }

        return displayName + " " + suffix;
    }

    private static string GetRawProbeValue(Core.Products.ProductProbeResult probeResult, string key)
    {
        return probeResult.RawProperties.TryGetValue(key, out var value)
            ? value.Trim()
            : "";
    }

    /// <summary>
    /// A positive integer "baudRate" reported by a USB probe, such as "115200", overrides the
    /// selected baud rate; otherwise the selected rate is used.
    /// </summary>
    private int ResolveConnectionBaudRate(DevicePortOption option, Core.Products.ProductKind productKind)
    {
        var baudRate = SelectedBaudRate;
        if (option.Kind is Core.Services.DeviceTransportKind.UsbSerial &&
            option.ProbeResult is { } probeResult &&
            probeResult.RawProperties.TryGetValue("baudRate", out var baudRateText) &&
            int.TryParse(baudRateText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var probedBaudRate) &&
            probedBaudRate > 0)
        {
            baudRate = probedBaudRate;
        }

        return baudRate;
    }

    private void ApplyTransmittanceProbeResult(Core.Products.ProductProbeResult? probeResult)
    {
        // With no probe result, only the visible channel is assumed.
        if (probeResult == null)
        {
            ApplyTransmittanceSupportedChannels(new[] { "visible" });
            return;
        }

        // An explicit comma list takes precedence over the bit mask. Mask 5 (bits 0x01 and 0x04)
        // gives visible and ultraviolet. If neither key is present, the channels are left
        // unchanged.
        if (probeResult.RawProperties.TryGetValue("supportedChannels", out var supportedChannels) &&
            !string.IsNullOrWhiteSpace(supportedChannels))
        {
            ApplyTransmittanceSupportedChannels(supportedChannels.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }
        else if (probeResult.RawProperties.TryGetValue("channelMask", out var channelMaskText) &&
                 int.TryParse(channelMaskText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var channelMask))
        {
            var channels = new List<string>();
            if ((channelMask & 0x01) != 0) channels.Add("visible");
            if ((channelMask & 0x02) != 0) channels.Add("infrared");
            if ((channelMask & 0x04) != 0) channels.Add("ultraviolet");
            ApplyTransmittanceSupportedChannels(channels);
        }

        if (probeResult.RawProperties.TryGetValue("batteryPercent", out var batteryText) &&
            int.TryParse(batteryText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var batteryLevel))
        {
            // A parsed battery level outside 0–100 is clamped into that range.
            Device.BatteryLevel = Math.Clamp(batteryLevel, 0, 100);
        }
    }

    /// <summary>
    /// Identity messages always produce a gloss-meter USB entry, falling back to a generic name
    /// when none was reported.
    /// </summary>
    private DevicePortOption CreateDevicePortOption(string portName, Core.Messages.DeviceIdentifiedMessage identity)
    {
        var displayName = string.IsNullOrWhiteSpace(identity.DisplayName)
            ? GetLocalizedString("光泽度仪", "Gloss Meter")
            : identity.DisplayName;
        displayName = displayName + " (" + portName + ")";

        var detail = GetLocalizedString("已识别 USB 设备", "Identified USB device");
        return new DevicePortOption(
            Core.Services.DeviceTransportKind.UsbSerial,
            portName,
            displayName,
            detail,
            identity.ModelName,
            identity.SerialNumber,
            Core.Products.ProductKind.Gloss,
            null);
    }

    private DevicePortOption CreateBluetoothDeviceOption(Core.Services.DeviceTransportDescriptor device)
    {
        // An unidentified Bluetooth device is listed under the active product kind. The product
        // name is prefixed to the advertised name only when the device was identified; a blank
        // advertised name falls back to the product name.
        var isIdentified = device.ProductKind != Core.Products.ProductKind.Unknown;
        var productKind = isIdentified ? device.ProductKind : ActiveProductKind;
        var productDisplayName = productKind == Core.Products.ProductKind.Unknown
            ? GetLocalizedString("蓝牙设备", "Bluetooth Device")
            : GetProductDisplayName(productKind);
        var rawName = device.DisplayName.Trim();
        var displayName = string.IsNullOrWhiteSpace(rawName)
            ? productDisplayName
            : isIdentified ? GetProductDisplayName(productKind) + " - " + rawName : rawName;

        var detail = isIdentified
            ? GetLocalizedString("已识别蓝牙" + GetProductDisplayName(productKind), "Identified Bluetooth " + GetProductDisplayName(productKind))
            : GetLocalizedString("已发现蓝牙设备", "Discovered Bluetooth device");
        return new DevicePortOption(
            Core.Services.DeviceTransportKind.BluetoothLe,
            device.Id,
            displayName,
            detail,
            device.ModelName,
            device.SerialNumber,
            productKind,
            null);
    }

    /// <summary>
    /// "COM3" gives 3, and "COM1" gives int.MaxValue so it sorts last. Non-COM names and COM names
    /// with a non-numeric suffix give int.MaxValue − 1, which places them after the numbered ports
    /// but before COM1.
    /// </summary>
    private static int GetPortSortKey(string portName)
    {
        if (portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(portName[3..], out var number))
        {
            return number == 1 ? int.MaxValue : number;
        }

        return int.MaxValue - 1;
    }
}
