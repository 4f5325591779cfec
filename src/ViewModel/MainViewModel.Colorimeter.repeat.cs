// 重复成员：MainViewModel.Colorimeter.cs 原第 39-379 行，另一代码库的副本，与保留的成员同名；项目不编译此文件（见 README）。
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using 光泽度Pro.Core.Color;
using 光泽度Pro.Core.Localization;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Core.Services.Colorimeter;
using 光泽度Pro.ViewModel.Common;

namespace 光泽度Pro.ViewModel;

public partial class MainViewModel
{
    /// <summary>
    /// Each gate that fails writes its localized status key and returns without contacting the
    /// device. The six kinds passed on are checked after the read. If none of them reports as
    /// loaded, the status shows a load failure even when the service call itself succeeded.
    /// </summary>
    [RelayCommand]
    private async Task ReadColorimeterDeviceInfoAsync()
    {
        if (!Device.IsConnected)
        {
            SetCommonDeviceInfoStatus("CommonDeviceInfoNeedConnect");
            return;
        }

        if (!Device.IsColorimetryMode)
        {
            SetCommonDeviceInfoStatus("CommonDeviceInfoOnlyColorMode");
            return;
        }

        await ExecuteColorimeterDeviceInfoActionAsync(
            action: ct => _colorimeterService.ReadDeviceInfoAsync(ct),
            requiredKinds: new()
            {
                DeviceInfoReadKind.FirmwareVersion,
                DeviceInfoReadKind.Language,
                DeviceInfoReadKind.AutoMeasureMode,
                DeviceInfoReadKind.Chart,
                DeviceInfoReadKind.BatteryState,
                DeviceInfoReadKind.StabilityState
            });
    }

    [RelayCommand]
    private async Task WriteColorimeterSettingsAsync()
    {
        if (!Device.IsConnected)
        {
            SetCommonDeviceInfoStatus("CommonDeviceInfoNeedConnect");
            return;
        }

        if (!Device.IsColorimetryMode)
        {
            SetCommonDeviceInfoStatus("CommonDeviceInfoOnlyColorMode");
            return;
        }

        // A non-null validation result goes straight to SetCommonDeviceInfoStatus and stops the
        // write before any device traffic.
        var validationError = ValidateColorimeterSettingsInput();
        if (validationError is not null)
        {
            SetCommonDeviceInfoStatus(validationError);
            return;
        }

        // The profile is built inside the lambda, so it reflects the properties at the moment
        // ExecuteColorimeterDeviceInfoActionAsync invokes the action after its loading guard, not
        // when the command started.
        await ExecuteColorimeterDeviceInfoActionAsync(
            action: ct => _colorimeterService.WriteSettingsAsync(BuildColorimeterSettingsProfile(), applyToDevice: true, ct),
            requiredKinds: new()
            {
                DeviceInfoReadKind.Illuminant,
                DeviceInfoReadKind.Observer,
                DeviceInfoReadKind.ColorSpace,
                DeviceInfoReadKind.MeasurementFormula,
                DeviceInfoReadKind.ToleranceConfig,
                DeviceInfoReadKind.Language,
                DeviceInfoReadKind.Chart
            });
    }

    /// <summary>
    /// Here the service-side color-mode check runs before the connection check. Only StabilityState
    /// has to come back loaded for the calibration to be reported as successful.
    /// </summary>
    [RelayCommand]
    private async Task WhiteCalibrateColorimeterAsync()
    {
        if (!await ValidateColorimeterModeAsync())
        {
            return;
        }

        if (!Device.IsConnected)
        {
            SetCommonDeviceInfoStatus("CommonDeviceInfoNeedConnect");
            return;
        }

        await ExecuteColorimeterDeviceInfoActionAsync(
            ct => _colorimeterService.WhiteCalibrateAsync(ct),
            new HashSet<DeviceInfoReadKind> { DeviceInfoReadKind.StabilityState });
    }

    [RelayCommand]
    private async Task BlackCalibrateColorimeterAsync()
    {
        if (!await ValidateColorimeterModeAsync())
        {
            return;
        }

        if (!Device.IsConnected)
        {
            SetCommonDeviceInfoStatus("CommonDeviceInfoNeedConnect");
            return;
        }

        await ExecuteColorimeterDeviceInfoActionAsync(
            ct => _colorimeterService.BlackCalibrateAsync(ct),
            new HashSet<DeviceInfoReadKind> { DeviceInfoReadKind.StabilityState });
    }

    /// <summary>
    /// The string passed to the mode check is only a label for the error status. targetCaptured:
    /// true marks this result as the standard when it reaches HandleColorimeterMeasureResult.
    /// </summary>
    [RelayCommand]
    private async Task MeasureColorimeterStandardAsync()
    {
        if (!await ValidateColorimeterModeAsync("标准样 / SCI"))
        {
            return;
        }

        if (!Device.IsConnected)
        {
            SetCommonDeviceInfoStatus("CommonDeviceInfoNeedConnect");
            return;
        }

        // Measurements bypass ExecuteColorimeterDeviceInfoActionAsync, so neither the loading
        // guard, the cancellation token nor the device-info refresh applies here.
        var result = await _colorimeterService.MeasureSpectrumAndColorAsync("Standard");
        HandleColorimeterMeasureResult(result, targetCaptured: true, targetName: "标准样");
    }

    [RelayCommand]
    private async Task MeasureColorimeterSampleAsync()
    {
        if (!await ValidateColorimeterModeAsync("样本 / SCI"))
        {
            return;
        }

        if (!Device.IsConnected)
        {
            SetCommonDeviceInfoStatus("CommonDeviceInfoNeedConnect");
            return;
        }

        var result = await _colorimeterService.MeasureSpectrumAndColorAsync("Sample");
        HandleColorimeterMeasureResult(result);
    }

    [RelayCommand]
    private void ClearColorimeterEventLogs()
    {
        // Only the in-memory list is cleared; the log entry records that it happened.
        ColorimeterEventLogs.Clear();
        AppendLog("色彩仪本地事件日志已清空。");
    }

    /// <summary>
    /// 光谱测量并转换为色彩数据（色彩仪统一服务入口）
    /// </summary>
    public async Task<ColorimeterOperationResult> MeasureSpectrumAndColorAsync(string targetType)
    {
        // Unlike the commands, this entry returns a failure result to its caller in addition to
        // the status message.
        if (!await ValidateColorimeterModeAsync(targetType))
        {
            return new ColorimeterOperationResult(false, "色彩仪未连接或不在色彩模式下");
        }

        var result = await _colorimeterService.MeasureSpectrumAndColorAsync(targetType);
        // The standard flag comes from a case-insensitive comparison: "standard" gives true, while
        // "Sample" or any other text gives false. The raw targetType becomes the target name.
        HandleColorimeterMeasureResult(result, targetCaptured: string.Equals(targetType, "Standard", StringComparison.OrdinalIgnoreCase), targetName: targetType);

        // Navigation happens only for a successful result with a value. A missing ΔE is sent as
        // 0.0.
        if (result.IsSuccess && result.Value is not null)
        {
            var (reflectance, lab, xyz, deltaE, timestamp) = result.Value;
            await _mediator.NavigateToColorimeterMeasurementAsync(
                reflectance,
                lab,
                xyz,
                deltaE ?? 0.0,
                timestamp);
        }

        return result;
    }

    /// <summary>
    /// 透射率测量（色彩仪统一服务入口）
    /// </summary>
    public async Task<ColorimeterOperationResult> MeasureTransmittanceAndColorAsync()
    {
        // Same flow as the spectrum entry, but the result is never flagged as a standard.
        if (!await ValidateColorimeterModeAsync("样本 / SCI (透射)"))
        {
            return new ColorimeterOperationResult(false, "色彩仪未连接或不在色彩模式下");
        }

        var result = await _colorimeterService.MeasureTransmittanceAndColorAsync();
        HandleColorimeterMeasureResult(result);

        if (result.IsSuccess && result.Value is not null)
        {
            var (reflectance, lab, xyz, deltaE, timestamp) = result.Value;
            await _mediator.NavigateToColorimeterMeasurementAsync(
                reflectance,
                lab,
                xyz,
                deltaE ?? 0.0,
                timestamp);
        }

        return result;
    }

    /// <summary>
    /// 反射率测量（色彩仪统一服务入口）
    /// </summary>
    public async Task<ColorimeterOperationResult> MeasureReflectanceAndColorAsync()
    {
        if (!await ValidateColorimeterModeAsync("样本 / SCI (反射)"))
        {
            return new ColorimeterOperationResult(false, "色彩仪未连接或不在色彩模式下");
        }

        var result = await _colorimeterService.MeasureReflectanceAndColorAsync();
        HandleColorimeterMeasureResult(result);

        if (result.IsSuccess && result.Value is not null)
        {
            var (reflectance, lab, xyz, deltaE, timestamp) = result.Value;
            await _mediator.NavigateToColorimeterMeasurementAsync(
                reflectance,
                lab,
                xyz,
                deltaE ?? 0.0,
                timestamp);
        }

        return result;
    }

    /// <summary>
    /// Shared runner for device-info style actions. A second call while one is loading returns
    /// immediately. Otherwise the previous token source is cancelled and disposed and a fresh token
    /// is issued. The flag is raised before the first await, so re-entry is blocked for the whole
    /// run.
    /// </summary>
    private async Task ExecuteColorimeterDeviceInfoActionAsync(
        Func<CancellationToken, Task<ColorimeterOperationResult>> action,
        HashSet<DeviceInfoReadKind>? requiredKinds = null)
    {
        if (IsColorimeterDeviceInfoLoading)
        {
            return;
        }

        IsColorimeterDeviceInfoLoading = true;
        _colorimeterDeviceInfoCts?.Cancel();
        _colorimeterDeviceInfoCts?.Dispose();
        _colorimeterDeviceInfoCts = new CancellationTokenSource();
        var token = _colorimeterDeviceInfoCts.Token;

        // Clearing the loaded flags first means HasAnyLoaded below reflects only what this run
        // loaded.
        CommonDeviceInfo?.ClearLoadedFlags();

        try
        {
            var result = await action(token);
            // The service refresh and the view copy run even when the action failed, so the
            // displayed device info is updated before the status is chosen.
            await _colorimeterService.RefreshAsync(token);
            RefreshCommonDeviceInfo();

            if (!result.IsSuccess)
            {
                // The service's own error message is preferred; a blank message falls back to the
                // generic load-failure text.
                CommonDeviceInfoStatus = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? Localize("CommonDeviceInfoLoadFail")
                    : result.ErrorMessage;
                return;
            }

            // With no required kinds the status comes from the result alone, and
            // IsCommonDeviceInfoLoaded is left unchanged.
            if (requiredKinds is null || requiredKinds.Count == 0)
            {
                ApplyCommonDeviceInfoResultStatus(result);
                return;
            }

            // A null CommonDeviceInfo counts as nothing loaded, which leads to the failure status.
            var hasAnyRequired = CommonDeviceInfo?.HasAnyLoaded(requiredKinds) ?? false;
            if (!hasAnyRequired)
            {
                CommonDeviceInfoStatus = Localize("CommonDeviceInfoLoadFail");
                return;
            }

            ApplyCommonDeviceInfoResultStatus(result);
            IsCommonDeviceInfoLoaded = true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only a cancellation whose token was actually cancelled reports as cancelled. Any
            // other OperationCanceledException falls through to the general catch.
            CommonDeviceInfoStatus = Localize("CommonDeviceInfoLoadCanceled");
        }
        catch (Exception ex)
        {
            CommonDeviceInfoStatus = $"{Localize("CommonDeviceInfoLoadFail")}: {ex.Message}";
        }
        finally
        {
            // Runs on every path, including the early returns inside try, so the guard is always
            // released.
            IsColorimeterDeviceInfoLoading = false;
        }
    }

    /// <summary>
    /// Returns true when the service accepts the mode. Otherwise it writes the need-color-mode
    /// status with the target label and the issue message, or a fixed fallback when there is none.
    /// The default empty label is used by the calibration commands.
    /// </summary>
    private async Task<bool> ValidateColorimeterModeAsync(string targetType = "")
    {
        var validation = await _colorimeterService.ValidateColorModeAsync();

        if (validation.IsSuccess)
        {
            return true;
        }

        SetCommonDeviceInfoStatus(
            "CommonDeviceInfoNeedColorMode",
            targetType,
            validation.Issue?.Message ?? "仪器当前不是色彩模式");

        return false;
    }

    private void HandleColorimeterMeasureResult(
        ColorimeterOperationResult result,
        bool targetCaptured = false,
        string? targetName = null)
    {
        var targetCapturedValue = targetCaptured;

        // The service call is started but not awaited, so the preview update below runs without
        // waiting for it.
        _ = _colorimeterService.ApplyMeasureResultAsync(result, targetCapturedValue, targetName);

        // A measurement record is built only for a successful result whose payload is colorimetric
        // data while a preview exists. In every other case only the service call above happens.
        if (!result.IsSuccess ||
            result.Payload is not ColorimeterColorimetricData colorimetricData ||
            CommonColorPreview is null)
        {
            return;
        }

        // Spectra with fewer than 69 visible points leave LatestMeasurement unchanged.
        if (colorimetricData.Reflectance.Visible.Length >= 69)
        {
            var spectrum = new ColorimeterSpectrumData
            {
                WaveLengths = colorimetricData.Reflectance.WaveLengths,
                Visible = colorimetricData.Reflectance.Visible
            };
            // The type string follows the standard flag ("Standard" or "Sample"). Lab and XYZ are
            // copied field by field from the payload.
            LatestMeasurement = CreateSpectrumMeasurement(
                null,
                spectrum.Visible,
                "Simulator",
                targetCapturedValue ? "Standard" : "Sample",
                targetCapturedValue,
                colorimetricData.Lab.L,
                colorimetricData.Lab.A,
                colorimetricData.Lab.B,
                colorimetricData.XYZ.X,
                colorimetricData.XYZ.Y,
                colorimetricData.XYZ.Z);
        }
    }
}
