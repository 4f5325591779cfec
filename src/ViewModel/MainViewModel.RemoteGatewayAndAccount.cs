/*
 * Runs commands that arrive through the remote gateway against the local device, and applies
 * results that come back from a remote session to the local measurement lists. Local commands go
 * through HandleRemoteGatewayCommandAsync to the measurement and calibration handlers.
 * Measurements are detected by polling LatestMeasurement or LatestColorimeterMeasurement until the
 * Id changes, then packed into flat JsonObject payloads whose keys ApplyRemoteCommandResult reads
 * back on the receiving side. The account methods wrap the auth service: they keep CurrentUser,
 * AuthStatus and LastAuthError consistent, and load the bound device list after a successful
 * sign-in. The previous Id must be captured before a measurement is requested, and
 * LastConnectionError carries the failure text into results.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Service;
using 光泽度Pro.Model;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;

namespace 光泽度Pro.ViewModel
{
    /// <summary>
    /// 主视图模型 - 光泽度测量系统的核心ViewModel
    /// 包含设备连接管理、测量数据处理、标定管理等功能
    /// </summary>
    public partial class MainViewModel : ObservableObject, IDisposable, global::CommunityToolkit.Mvvm.Messaging.IRecipient<GlossDataMessage>, global::CommunityToolkit.Mvvm.Messaging.IRecipient<TransmittanceDataMessage>, global::CommunityToolkit.Mvvm.Messaging.IRecipient<TransmittanceDeviceInfoMessage>, global::CommunityToolkit.Mvvm.Messaging.IRecipient<DeviceIdentifiedMessage>
    {
        /// <summary>
        /// Dispatches on the exact, case-sensitive command name. Unknown names produce a Fail
        /// result rather than an exception, and any exception thrown by a handler is caught and
        /// returned as a Fail result carrying its message. Each branch therefore hands the gateway
        /// a result tagged with the request's RequestId and DeviceId.
        /// </summary>
        private async Task<RemoteDeviceCommandResult> HandleRemoteGatewayCommandAsync(RemoteDeviceCommand command)
        {
            try
            {
                // The flag stays true across every await below. The finally block clears it
                // whether the command succeeds, fails, throws or returns early.
                _isExecutingRemoteGatewayCommand = true;

                switch (command.Command)
                {
                    // The reply carries local time in the round-trip "O" pattern with invariant
                    // culture, so the string includes the local UTC offset and does not depend on
                    // the UI culture.
                    case "ping":
                        return RemoteDeviceCommandResult.Ok(command.RequestId, command.DeviceId, new JsonObject
                        {
                            ["time"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture)
                        });

                    case "read_device_info":
                        return RemoteDeviceCommandResult.Ok(command.RequestId, command.DeviceId, BuildRemoteDeviceInfoPayload());

                    case "measure_standard":
                        return await ExecuteRemoteGatewayMeasurementAsync(command, MeasurementCaptureTarget.Standard);

                    case "measure_sample":
                        return await ExecuteRemoteGatewayMeasurementAsync(command, MeasurementCaptureTarget.Sample);

                    case "white_calibration":
                        return await ExecuteRemoteGatewayColorimeterCommandAsync(
                            command,
                            RequestColorimeterWhiteCalibrationAsync,
                            "White calibration command sent.");

                    case "black_calibration":
                        return await ExecuteRemoteGatewayColorimeterCommandAsync(
                            command,
                            RequestColorimeterBlackCalibrationAsync,
                            "Black calibration command sent.");

                    // This only acknowledges the request; nothing in this handler closes the
                    // device connection.
                    case "disconnect":
                        return RemoteDeviceCommandResult.Ok(command.RequestId, command.DeviceId);

                    default:
                        return RemoteDeviceCommandResult.Fail(command.RequestId, command.DeviceId, $"Unsupported command: {command.Command}");
                }
            }
            catch (Exception ex)
            {
                return RemoteDeviceCommandResult.Fail(command.RequestId, command.DeviceId, ex.Message);
            }
            finally
            {
                _isExecutingRemoteGatewayCommand = false;
            }
        }

        /// <summary>
        /// Shared path for colorimeter-only commands. Other product kinds are rejected before the
        /// action runs, so no device traffic happens for them. When the action returns false, the
        /// result carries whatever text LastConnectionError holds at that moment. On success, the
        /// given message is echoed back with a timestamp.
        /// </summary>
        private async Task<RemoteDeviceCommandResult> ExecuteRemoteGatewayColorimeterCommandAsync(
            RemoteDeviceCommand command,
            Func<Task<bool>> action,
            string successMessage)
        {
            if (ActiveProductKind != ProductKind.Colorimeter)
            {
                return RemoteDeviceCommandResult.Fail(command.RequestId, command.DeviceId, "This command is only available for colorimeter devices.");
            }

            if (!await action())
            {
                return RemoteDeviceCommandResult.Fail(
                    command.RequestId,
                    command.DeviceId,
                    LastConnectionError);
            }

            return RemoteDeviceCommandResult.Ok(command.RequestId, command.DeviceId, new JsonObject
            {
                ["message"] = successMessage,
                ["time"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Gloss measurements are detected by change, not by a return value: the request only
        /// reports whether it was issued, and the new record is found by waiting for
        /// LatestMeasurement to carry a different Id. Colorimeter devices are diverted to their own
        /// path before anything is captured.
        /// </summary>
        private async Task<RemoteDeviceCommandResult> ExecuteRemoteGatewayMeasurementAsync(RemoteDeviceCommand command, MeasurementCaptureTarget target)
        {
            if (ActiveProductKind == ProductKind.Colorimeter)
            {
                return await ExecuteRemoteGatewayColorimeterMeasurementAsync(command, target);
            }

            // The Id must be read before the request is sent. If it were read afterwards, a result
            // that arrived quickly would already be the "previous" one, and the wait would run to
            // its timeout. With no prior measurement the baseline is the empty string, so any
            // record with a non-empty Id counts as new.
            var previousId = LatestMeasurement?.Id ?? string.Empty;
            var ok = target == MeasurementCaptureTarget.Standard
                ? await MeasureStandardAsync()
                : await MeasureSampleAsync();

            if (!ok)
            {
                return RemoteDeviceCommandResult.Fail(
                    command.RequestId,
                    command.DeviceId,
                    LastConnectionError);
            }

            // At 150 ms per poll, an 8 second limit allows roughly 53 checks before giving up.
            var measurement = await WaitForMeasurementResultAsync(previousId, TimeSpan.FromSeconds(8));
            if (measurement == null)
            {
                return RemoteDeviceCommandResult.Fail(command.RequestId, command.DeviceId, "Measurement result was not returned.");
            }

            return RemoteDeviceCommandResult.Ok(command.RequestId, command.DeviceId, BuildRemoteMeasurementPayload(measurement));
        }

        /// <summary>
        /// Mirrors the gloss path, using the colorimeter request methods and
        /// LatestColorimeterMeasurement as the change signal, with the same 8 second limit.
        /// </summary>
        private async Task<RemoteDeviceCommandResult> ExecuteRemoteGatewayColorimeterMeasurementAsync(RemoteDeviceCommand command, MeasurementCaptureTarget target)
        {
            var previousId = LatestColorimeterMeasurement?.Id ?? string.Empty;
            var ok = target == MeasurementCaptureTarget.Standard
                ? await RequestColorimeterStandardMeasureAsync()
                : await RequestColorimeterSampleMeasureAsync();

            if (!ok)
            {
                return RemoteDeviceCommandResult.Fail(
                    command.RequestId,
                    command.DeviceId,
                    LastConnectionError);
            }

            var measurement = await WaitForColorimeterMeasurementResultAsync(previousId, TimeSpan.FromSeconds(8));
            if (measurement == null)
            {
                return RemoteDeviceCommandResult.Fail(command.RequestId, command.DeviceId, "Colorimeter measurement result was not returned.");
            }

            return RemoteDeviceCommandResult.Ok(command.RequestId, command.DeviceId, BuildRemoteColorimeterMeasurementPayload(measurement));
        }

        /// <summary>
        /// Polls until the deadline. It returns the latest measurement as soon as its Id differs
        /// from previousId, using ordinal comparison. It gives up early with null when the device
        /// session reports no command in flight while the old record is still current, meaning the
        /// command ended without a new result. Example: previousId "a"; after one poll the Id is
        /// still "a" with a command in flight, after the second it is "b", so "b" is returned after
        /// about 300 ms.
        /// </summary>
        private async Task<MeasurementItem?> WaitForMeasurementResultAsync(string previousId, TimeSpan timeout)
        {
            var deadline = DateTime.Now.Add(timeout);
            while (DateTime.Now < deadline)
            {
                // The delay comes before the first read, so even a result that is already present
                // is returned after at least 150 ms.
                await Task.Delay(150);
                var latest = LatestMeasurement;
                if (latest != null && !string.Equals(latest.Id, previousId, StringComparison.Ordinal))
                {
                    return latest;
                }

                // The latest != null condition means that when no measurement exists at all, the
                // loop does not stop early and keeps waiting until the deadline.
                if (!_deviceCommandSession.IsInFlight && latest != null)
                {
                    return null;
                }
            }

            // One last check after the deadline picks up a result that landed during the final
            // delay.
            var last = LatestMeasurement;
            return last != null && !string.Equals(last.Id, previousId, StringComparison.Ordinal) ? last : null;
        }

        /// <summary>
        /// Same polling rules as WaitForMeasurementResultAsync, applied to
        /// LatestColorimeterMeasurement.
        /// </summary>
        private async Task<ColorimeterMeasurementItem?> WaitForColorimeterMeasurementResultAsync(string previousId, TimeSpan timeout)
        {
            var deadline = DateTime.Now.Add(timeout);
            while (DateTime.Now < deadline)
            {
                await Task.Delay(150);
                var latest = LatestColorimeterMeasurement;
                if (latest != null && !string.Equals(latest.Id, previousId, StringComparison.Ordinal))
                {
                    return latest;
                }

                if (!_deviceCommandSession.IsInFlight && latest != null)
                {
                    return null;
                }
            }

            var last = LatestColorimeterMeasurement;
            return last != null && !string.Equals(last.Id, previousId, StringComparison.Ordinal) ? last : null;
        }

        /// <summary>
        /// Snapshot of the current device identity. When the connection coordinator has no
        /// transport kind or port name, those fields are sent as empty strings instead of JSON
        /// null.
        /// </summary>
        private JsonObject BuildRemoteDeviceInfoPayload()
        {
            return new JsonObject
            {
                ["modelName"] = Device.Model,
                ["displayName"] = Device.Name,
                ["serialNumber"] = Device.SerialNumber,
                ["productKind"] = ProductRegistry.ToKey(ActiveProductKind),
                ["transportKind"] = _deviceConnectionCoordinator.TransportKind?.ToString() ?? "",
                ["transportId"] = _deviceConnectionCoordinator.PortName ?? ""
            };
        }

        /// <summary>
        /// Flat gloss payload. Its key names (recordId, sampleName, recordType, measuredAt,
        /// angle20/60/85) are the ones ApplyRemoteCommandResult reads on the receiving side, and
        /// angle60 is the key that marks it as a gloss result there. The unit is always "GU".
        /// </summary>
        private static JsonObject BuildRemoteMeasurementPayload(MeasurementItem measurement)
        {
            return new JsonObject
            {
                ["measurementKind"] = "gloss",
                ["recordId"] = measurement.Id,
                ["sampleName"] = measurement.Name,
                ["recordType"] = measurement.Type,
                ["measuredAt"] = measurement.Timestamp,
                ["status"] = measurement.Status,
                ["angle20"] = measurement.Angle20,
                ["angle60"] = measurement.Angle60,
                ["angle85"] = measurement.Angle85,
                ["unit"] = "GU"
            };
        }

        /// <summary>
        /// measurementKind "colorimeter" is the discriminator ApplyRemoteCommandResult checks
        /// first. The spectrum is copied to an array and serialized as a plain JSON number array,
        /// which TryReadDoubleArray reads back.
        /// </summary>
        private static JsonObject BuildRemoteColorimeterMeasurementPayload(ColorimeterMeasurementItem measurement)
        {
            return new JsonObject
            {
                ["measurementKind"] = "colorimeter",
                ["recordId"] = measurement.Id,
                ["sampleName"] = measurement.Name,
                ["recordType"] = measurement.Type,
                ["measuredAt"] = measurement.Timestamp,
                ["status"] = measurement.Status,
                ["illuminant"] = measurement.Illuminant,
                ["observer"] = measurement.Observer,
                ["formula"] = measurement.Formula,
                ["x"] = measurement.X,
                ["y"] = measurement.Y,
                ["z"] = measurement.Z,
                ["l"] = measurement.L,
                ["a"] = measurement.A,
                ["b"] = measurement.B,
                ["c"] = measurement.C,
                ["h"] = measurement.H,
                ["hex"] = measurement.Hex,
                ["deltaL"] = measurement.DeltaL,
                ["deltaA"] = measurement.DeltaA,
                ["deltaB"] = measurement.DeltaB,
                ["deltaE76"] = measurement.DeltaE76,
                ["deltaE00"] = measurement.DeltaE00,
                ["deltaECmc"] = measurement.DeltaECmc,
                ["deltaE94"] = measurement.DeltaE94,
                ["spectrum"] = JsonSerializer.SerializeToNode(measurement.Spectrum.ToArray())
            };
        }

        /// <summary>
        /// Client-side counterpart of the gateway handler. Without a connected remote session it
        /// returns false without changing any status text. A failed send copies the service message
        /// into both LastConnectionError and the status line. A successful result is applied
        /// locally before the status switches to completed.
        /// </summary>
        private async Task<bool> SendRemoteBusinessCommandAsync(string command)
        {
            if (!IsRemoteSessionConnected)
            {
                return false;
            }

            RemoteDeviceStatusMessage = GetLocalizedString("正在发送远程命令...", "Sending remote command...");
            var result = await _remoteDeviceClientService.SendCommandAsync(command);
            if (!result.Success)
            {
                LastConnectionError = result.Message;
                RemoteDeviceStatusMessage = result.Message;
                return false;
            }

            ApplyRemoteCommandResult(result);
            RemoteDeviceStatusMessage = GetLocalizedString("远程命令已完成", "Remote command completed");
            return true;
        }

        /// <summary>
        /// Chooses how to apply a result. A case-insensitive "colorimeter" kind goes to the
        /// colorimeter path. Otherwise the presence of angle60 marks a gloss measurement. Payloads
        /// with neither, such as the ping, device info and calibration replies built above, change
        /// nothing.
        /// </summary>
        private void ApplyRemoteCommandResult(RemoteDeviceCommandResult result)
        {
            if (string.Equals(TryReadString(result.Payload, "measurementKind"), "colorimeter", StringComparison.OrdinalIgnoreCase))
            {
                ApplyRemoteColorimeterCommandResult(result);
                return;
            }

            if (!result.Payload.TryGetPropertyValue("angle60", out _))
            {
                return;
            }

            var angle20 = TryReadDouble(result.Payload, "angle20");
            var angle60 = result.Payload["angle60"]?.GetValue<double>() ?? 0;
            var angle85 = TryReadDouble(result.Payload, "angle85");
            // A missing or null measuredAt falls back to the current time in "yyyy-MM-dd HH:mm:ss"
            // form before being parsed, so a timestamp always reaches CreateMeasurement.
            var timestamp = result.Payload.TryGetPropertyValue("measuredAt", out var at)
                ? at?.GetValue<string>() ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var measurement = CreateMeasurement(ParseMeasurementTimestamp(timestamp), angle20, angle60, angle85);
            // A key that is absent, or present with a JSON null, keeps the value CreateMeasurement
            // generated. A present empty string replaces it.
            measurement.Id = result.Payload.TryGetPropertyValue("recordId", out var id) ? id?.GetValue<string>() ?? measurement.Id : measurement.Id;
            measurement.Name = result.Payload.TryGetPropertyValue("sampleName", out var name) ? name?.GetValue<string>() ?? measurement.Name : measurement.Name;
            measurement.Type = result.Payload.TryGetPropertyValue("recordType", out var type) ? type?.GetValue<string>() ?? measurement.Type : measurement.Type;
            // LatestMeasurement is updated before the commit. The record type chooses the target:
            // "standard" in any letter case becomes Standard, and any other value, including
            // empty, becomes Sample.
            LatestMeasurement = measurement;
            CommitMeasurement(measurement, measurement.Type.Equals("standard", StringComparison.OrdinalIgnoreCase)
                ? MeasurementCaptureTarget.Standard
                : MeasurementCaptureTarget.Sample);
        }

        /// <summary>
        /// A payload is skipped when it has neither a non-blank recordId nor an "l" key. Text
        /// fields go through FirstBindingText, so missing or placeholder values fall back:
        /// recordType to "sample", the name to "Standard" or "Sample", the Id to a new GUID in "N"
        /// form (32 hex digits, no hyphens), the time to now, and illuminant, observer and formula
        /// to the current colorimeter settings. Missing numbers become 0.
        /// </summary>
        private void ApplyRemoteColorimeterCommandResult(RemoteDeviceCommandResult result)
        {
            if (string.IsNullOrWhiteSpace(TryReadString(result.Payload, "recordId")) &&
                !result.Payload.TryGetPropertyValue("l", out _))
            {
                return;
            }

            var type = FirstBindingText(TryReadString(result.Payload, "recordType"), "sample");
            var measurement = new ColorimeterMeasurementItem
            {
                Id = FirstBindingText(TryReadString(result.Payload, "recordId"), Guid.NewGuid().ToString("N")),
                Name = FirstBindingText(TryReadString(result.Payload, "sampleName"), type == "standard" ? "Standard" : "Sample"),
                Timestamp = FirstBindingText(TryReadString(result.Payload, "measuredAt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                Type = type,
                Status = TryReadString(result.Payload, "status"),
                Illuminant = FirstBindingText(TryReadString(result.Payload, "illuminant"), ColorimeterIlluminant),
                Observer = FirstBindingText(TryReadString(result.Payload, "observer"), ColorimeterObserver),
                Formula = FirstBindingText(TryReadString(result.Payload, "formula"), ColorimeterFormula),
                X = TryReadDouble(result.Payload, "x"),
                Y = TryReadDouble(result.Payload, "y"),
                Z = TryReadDouble(result.Payload, "z"),
                L = TryReadDouble(result.Payload, "l"),
                A = TryReadDouble(result.Payload, "a"),
                B = TryReadDouble(result.Payload, "b"),
                C = TryReadDouble(result.Payload, "c"),
                H = TryReadDouble(result.Payload, "h"),
                Hex = FirstBindingText(TryReadString(result.Payload, "hex"), "#FFFFFF"),
                DeltaL = TryReadDouble(result.Payload, "deltaL"),
                DeltaA = TryReadDouble(result.Payload, "deltaA"),
                DeltaB = TryReadDouble(result.Payload, "deltaB"),
                DeltaE76 = TryReadDouble(result.Payload, "deltaE76"),
                DeltaE00 = TryReadDouble(result.Payload, "deltaE00"),
                DeltaECmc = TryReadDouble(result.Payload, "deltaECmc"),
                DeltaE94 = TryReadDouble(result.Payload, "deltaE94"),
                Spectrum = new ObservableCollection<double>(TryReadDoubleArray(result.Payload, "spectrum"))
            };

            // Inserting at index 0 keeps the list newest-first. The same item also becomes the
            // latest and the selected history entry.
            ColorimeterMeasurements.Insert(0, measurement);
            LatestColorimeterMeasurement = measurement;
            ColorimeterHistory.SelectedMeasurement = measurement;

            // A new standard resets the stored difference instead of recomputing it. A sample
            // result stores its color and recomputes the difference against the current standard.
            if (measurement.Type.Equals("standard", StringComparison.OrdinalIgnoreCase))
            {
                ColorimeterStandardMeasurement = measurement;
                _colorimeterStandardColor = ToComputedColor(measurement);
                _colorimeterDifference = null;
            }
            else
            {
                _colorimeterSampleColor = ToComputedColor(measurement);
                RefreshColorimeterDifference();
            }

            // Only after both colors are updated are the dependent views, the spectrum bars, the
            // saved project state and the workspace autosave refreshed, followed by the color
            // property notifications.
            RefreshCommonQcViewModels();
            RefreshColorimeterSpectrumBars();
            SaveActiveProjectState();
            AutoSaveWorkspace();
            NotifyColorimeterColorProperties();
        }

        /// <summary>
        /// A missing key and a JSON null both read as 0, so an absent reading cannot be told apart
        /// from a real 0.
        /// </summary>
        private static double TryReadDouble(JsonObject payload, string key)
        {
            return payload.TryGetPropertyValue(key, out var value) ? value?.GetValue<double>() ?? 0 : 0;
        }

        /// <summary>
        /// A missing key and a JSON null both read as the empty string.
        /// </summary>
        private static string TryReadString(JsonObject payload, string key)
        {
            return payload.TryGetPropertyValue(key, out var value) ? value?.GetValue<string>() ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// A missing key or a non-array value gives an empty list. Null elements are dropped rather
        /// than replaced, so [1, null, 2] becomes [1, 2] and later values shift to lower indexes.
        /// </summary>
        private static IReadOnlyList<double> TryReadDoubleArray(JsonObject payload, string key)
        {
            if (!payload.TryGetPropertyValue(key, out var value) ||
                value is not JsonArray array)
            {
                return Array.Empty<double>();
            }

            var values = new List<double>();
            foreach (var item in array)
            {
                if (item != null)
                {
                    values.Add(item.GetValue<double>());
                }
            }

            return values;
        }

        /// <summary>
        /// Matches on DeviceId ignoring case. The first match is replaced in place, so its position
        /// in the list is kept; a device with no match is added at the front.
        /// </summary>
        private void UpsertBoundDevice(BoundDevice device)
        {
            var existing = MyDevices.FirstOrDefault(item => item.DeviceId.Equals(device.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                var index = MyDevices.IndexOf(existing);
                MyDevices[index] = device;
                return;
            }

            MyDevices.Insert(0, device);
        }

        /// <summary>
        /// Raises change notifications for every derived property of the device panel and the
        /// remote controls. NotifyRemoteConnectionStateChanged raises only the remote-connection
        /// subset.
        /// </summary>
        private void NotifyDeviceBindingStateChanged()
        {
            OnPropertyChanged(nameof(HasMyDevices));
            OnPropertyChanged(nameof(MyDevicesPanelVisibility));
            OnPropertyChanged(nameof(CanLoadMyDevices));
            OnPropertyChanged(nameof(CanBindCurrentDevice));
            OnPropertyChanged(nameof(CanConnectRemoteDevice));
            OnPropertyChanged(nameof(CanDisconnectRemoteDevice));
            OnPropertyChanged(nameof(CanToggleRemoteGateway));
            OnPropertyChanged(nameof(LoadMyDevicesLabel));
            OnPropertyChanged(nameof(BindCurrentDeviceLabel));
            OnPropertyChanged(nameof(RemoteDevicePlaceholder));
            OnPropertyChanged(nameof(RemoteGatewayToggleLabel));
            OnPropertyChanged(nameof(RemoteGatewayStatusText));
        }

        private void NotifyRemoteConnectionStateChanged()
        {
            OnPropertyChanged(nameof(CanConnectRemoteDevice));
            OnPropertyChanged(nameof(CanDisconnectRemoteDevice));
            OnPropertyChanged(nameof(CanToggleRemoteGateway));
            OnPropertyChanged(nameof(RemoteGatewayToggleLabel));
            OnPropertyChanged(nameof(RemoteGatewayStatusText));
        }

        /// <summary>
        /// Returns the first argument that is still non-blank after normalizing, already trimmed.
        /// For example, ("unknown", " Sample ") gives "Sample". When every argument is a
        /// placeholder or blank, the result is the empty string.
        /// </summary>
        private static string FirstBindingText(params string[] values)
        {
            return values
                .Select(NormalizeBindingText)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// Trims the text and maps "---" and the listed English and Chinese placeholder labels to
        /// empty, ignoring case. This lets callers fall through to a real default instead of
        /// showing a placeholder.
        /// </summary>
        private static string NormalizeBindingText(string? value)
        {
            var text = value?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text) ||
                text == "---" ||
                text.Equals("unknown", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("USB Device", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Bluetooth Device", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("USB 设备", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("蓝牙设备", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("未连接", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("未知", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return text;
        }

        /// <summary>
        /// The error is cleared before the call and set only on failure. The email is trimmed, and
        /// the full result is returned so the caller can show its message.
        /// </summary>
        public async Task<AuthOperationResult> RequestEmailCodeAsync(string email)
        {
            LastAuthError = string.Empty;
            var result = await _authService.RequestEmailCodeAsync(email.Trim());
            if (!result.IsSuccess)
            {
                LastAuthError = result.Message;
            }

            return result;
        }

        public Task<IReadOnlyList<string>> GetRecentEmailsAsync()
        {
            return _authService.GetRecentEmailsAsync();
        }

        /// <summary>
        /// Without a signed-in user, this returns a localized failure without calling the auth
        /// service.
        /// </summary>
        public async Task<AuthOperationResult<WechatBindTicket>> CreateWechatBindTicketAsync()
        {
            if (CurrentUser == null)
            {
                return AuthOperationResult<WechatBindTicket>.Failure(GetLocalizedString("请先登录", "Please sign in first"));
            }

            return await _authService.CreateWechatBindTicketAsync(CurrentUser);
        }

        /// <summary>
        /// Same sign-in guard as CreateWechatBindTicketAsync. The bind token is passed through
        /// unchanged.
        /// </summary>
        public async Task<AuthOperationResult<WechatBindStatus>> GetWechatBindStatusAsync(string bindToken)
        {
            if (CurrentUser == null)
            {
                return AuthOperationResult<WechatBindStatus>.Failure(GetLocalizedString("请先登录", "Please sign in first"));
            }

            return await _authService.GetWechatBindStatusAsync(CurrentUser, bindToken);
        }

        /// <summary>
        /// Explicit refresh. On success CurrentUser is replaced. On failure the error is recorded,
        /// but the existing user is kept, so a failed refresh does not sign anyone out.
        /// </summary>
        public async Task<bool> RefreshCurrentUserAsync()
        {
            if (CurrentUser == null)
            {
                LastAuthError = GetLocalizedString("请先登录", "Please sign in first");
                return false;
            }

            var result = await _authService.RefreshSessionAsync(CurrentUser);
            if (result.IsSuccess && result.Value != null)
            {
                CurrentUser = result.Value;
                return true;
            }

            LastAuthError = result.Message;
            return false;
        }

        /// <summary>
        /// Same refresh as RefreshCurrentUserAsync, but it records no error on failure. It is used
        /// right after sign-in, where a refresh failure should not undo a successful login.
        /// </summary>
        private async Task RefreshCurrentUserSilentlyAsync()
        {
            if (CurrentUser == null)
            {
                return;
            }

            var result = await _authService.RefreshSessionAsync(CurrentUser);
            if (result.IsSuccess && result.Value != null)
            {
                CurrentUser = result.Value;
            }
        }

        /// <summary>
        /// Gate run before syncing. No user means SignedOut and false. A successful refresh
        /// replaces the user and passes. A failed refresh still passes when the cached session is
        /// not expired and has an access token. Only an expired or token-less session sets
        /// TokenExpired and blocks the sync.
        /// </summary>
        private async Task<bool> EnsureCurrentUserReadyForSyncAsync()
        {
            if (CurrentUser == null)
            {
                LastSyncMessage = GetLocalizedString("请先登录后再同步", "Sign in before syncing");
                AuthStatus = AuthStatus.SignedOut;
                return false;
            }

            var result = await _authService.RefreshSessionAsync(CurrentUser);
            if (result.IsSuccess && result.Value != null)
            {
                CurrentUser = result.Value;
                return true;
            }

            if (CurrentUser.IsExpired || string.IsNullOrWhiteSpace(CurrentUser.AccessToken))
            {
                LastAuthError = result.Message;
                LastSyncMessage = GetLocalizedString("登录已过期，请重新登录后同步", "Session expired. Sign in again before syncing.");
                AuthStatus = AuthStatus.TokenExpired;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sign-in sequence shared with the code and set-password flows. On success the user is
        /// stored and marked SignedIn, refreshed silently, and then the bound device list is
        /// loaded. On failure the user and device list are cleared and the state returns to
        /// SignedOut. The email is trimmed, but the password is passed exactly as typed.
        /// </summary>
        public async Task<bool> SignInWithEmailPasswordAsync(string email, string password)
        {
            LastAuthError = string.Empty;
            AuthStatus = AuthStatus.SigningIn;
            var result = await _authService.SignInWithEmailPasswordAsync(email.Trim(), password);
            if (result.IsSuccess && result.Value != null)
            {
                CurrentUser = result.Value;
                AuthStatus = AuthStatus.SignedIn;
                await RefreshCurrentUserSilentlyAsync();
                await LoadMyDevicesAsync();
                return true;
            }

            CurrentUser = null;
            MyDevices.Clear();
            AuthStatus = AuthStatus.SignedOut;
            LastAuthError = result.Message;
            return false;
        }

        /// <summary>
        /// Same sequence as password sign-in, with both the email and the code trimmed.
        /// </summary>
        public async Task<bool> SignInWithEmailCodeAsync(string email, string code)
        {
            LastAuthError = string.Empty;
            AuthStatus = AuthStatus.SigningIn;
            var result = await _authService.SignInWithEmailCodeAsync(email.Trim(), code.Trim());
            if (result.IsSuccess && result.Value != null)
            {
                CurrentUser = result.Value;
                AuthStatus = AuthStatus.SignedIn;
                await RefreshCurrentUserSilentlyAsync();
                await LoadMyDevicesAsync();
                return true;
            }

            CurrentUser = null;
            MyDevices.Clear();
            AuthStatus = AuthStatus.SignedOut;
            LastAuthError = result.Message;
            return false;
        }

        /// <summary>
        /// Sets a password using the emailed code and, on success, signs in with the user it
        /// returns, following the same success and failure steps as the sign-in methods.
        /// </summary>
        public async Task<bool> SetEmailPasswordAsync(string email, string code, string password)
        {
            LastAuthError = string.Empty;
            AuthStatus = AuthStatus.SigningIn;
            var result = await _authService.SetEmailPasswordAsync(email.Trim(), code.Trim(), password);
            if (result.IsSuccess && result.Value != null)
            {
                CurrentUser = result.Value;
                AuthStatus = AuthStatus.SignedIn;
                await RefreshCurrentUserSilentlyAsync();
                await LoadMyDevicesAsync();
                return true;
            }

            CurrentUser = null;
            MyDevices.Clear();
            AuthStatus = AuthStatus.SignedOut;
            LastAuthError = result.Message;
            return false;
        }

        /// <summary>
        /// Requires a signed-in user. The profile fields are passed untrimmed, and a successful
        /// update replaces CurrentUser with the returned user.
        /// </summary>
        public async Task<bool> UpdateAccountProfileAsync(string displayName, string companyName, string avatarKey)
        {
            if (CurrentUser == null)
            {
                LastAuthError = GetLocalizedString("请先登录", "Please sign in first");
                return false;
            }

            LastAuthError = string.Empty;
            var result = await _authService.UpdateProfileAsync(CurrentUser, displayName, companyName, avatarKey);
            if (result.IsSuccess && result.Value != null)
            {
                CurrentUser = result.Value;
                return true;
            }

            LastAuthError = result.Message;
            return false;
        }
    }
}
