/*
 * Turns the newest gloss, reflectance, transmittance or colorimeter reading into an
 * InputBridgeContext of formatted values and named template variables, and assembles gloss
 * readings that arrive one angle per message. Angle packets collect in a pending measurement until
 * every angle the device supports has arrived, a debounce timer runs out, an angle repeats or the
 * merge window passes. The flush then sets LatestMeasurement and commits it as either a standard
 * or a sample. A committed sample is evaluated against StandardMeasurement, inserted at the front
 * of Measurements and queued to the input bridge, which sends it at once only in automatic trigger
 * mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using 光泽度Pro.Core;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Model;
using 光泽度Pro.Core.InputBridge.Models;

namespace 光泽度Pro.ViewModel;

public partial class MainViewModel : ObservableObject, IDisposable,
    IRecipient<GlossDataMessage>,
    IRecipient<TransmittanceDataMessage>,
    IRecipient<TransmittanceDeviceInfoMessage>,
    IRecipient<DeviceIdentifiedMessage>
{
    public void Receive(TransmittanceDeviceInfoMessage message)
    {
        // With no WPF application or dispatcher, the identity is applied at once on the calling
        // thread. Otherwise it is queued to the UI thread without waiting, so the update always
        // runs on the thread that owns the bound properties.
        if (Application.Current?.Dispatcher is null)
        {
            ApplyTransmittanceIdentity(message);
            return;
        }

        Application.Current.Dispatcher.BeginInvoke(() => ApplyTransmittanceIdentity(message));
    }

    public void Receive(TransmittanceDataMessage message)
    {
        // Same dispatch rule as the identity message: run inline when no dispatcher exists,
        // otherwise queue to the UI thread with BeginInvoke.
        if (Application.Current?.Dispatcher is null)
        {
            ApplyTransmittanceMeasurement(message);
            return;
        }

        Application.Current.Dispatcher.BeginInvoke(() => ApplyTransmittanceMeasurement(message));
    }

    public InputBridgeContext BuildInputBridgeContext()
    {
        // A single settings snapshot is taken here and passed to whichever builder runs, so
        // decimal places, unit and profile stay consistent within one context.
        var settings = InputBridge.CreateSettingsSnapshot();
        // Colorimeter mode needs a colorimeter reading. Without one it falls through to the gloss
        // builder, because no other branch handles ProductKind.Colorimeter.
        if (ActiveProductKind == ProductKind.Colorimeter && LatestColorimeterMeasurement is not null)
        {
            return BuildColorimeterInputBridgeContext(settings);
        }

        if (ActiveProductKind == ProductKind.Reflectance)
        {
            return BuildReflectanceInputBridgeContext(settings);
        }

        if (ActiveProductKind == ProductKind.Transmittance)
        {
            return BuildTransmittanceInputBridgeContext(settings);
        }

        return BuildGlossInputBridgeContext(settings);
    }

    public async Task<InputBridgeOutputResult> SendCurrentInputBridgeDataAsync()
    {
        var context = BuildInputBridgeContext();
        // Manual sends pass allowDuplicate: true so the same reading can be resent on request. The
        // workspace is saved only after the send task completes.
        var result = await InputBridge.SendAsync(context, allowDuplicate: true);
        AutoSaveWorkspace();
        return result;
    }

    public void SaveInputBridgeSettings()
    {
        SaveActiveProjectState();
        AutoSaveWorkspace();
    }

    private InputBridgeContext BuildGlossInputBridgeContext(InputBridgeSettingsData settings)
    {
        // When no measurement exists yet, an empty one is used so the context still fills every
        // field instead of failing.
        var source = LatestMeasurement ?? CreateEmptyMeasurement();
        var timestamp = ParseMeasurementTimestamp(source.Timestamp);
        // ResolvePrimaryGlossAngle only returns 20, 60 or 85, so the default arm below covers 60.
        var angle = ResolvePrimaryGlossAngle(source);
        var value = angle switch
        {
            20 => source.Angle20,
            85 => source.Angle85,
            _ => source.Angle60
        };
        // The unit is added only when the settings ask for it. The raw text further down always
        // carries all three angles.
        var unit = settings.IncludeUnit ? "GU" : "";
        var target = InputBridgeContext.FormatNumber(value, settings.DecimalPlaces);
        var status = source.Status ?? "";
        // The status maps case-insensitively: "pass" becomes "OK", "fail" becomes "NG", and
        // anything else, including an empty status, gives an empty result.
        var result = status.Equals("pass", System.StringComparison.OrdinalIgnoreCase)
            ? "OK"
            : status.Equals("fail", System.StringComparison.OrdinalIgnoreCase)
                ? "NG"
                : "";
        var context = new InputBridgeContext
        {
            ProjectId = ActiveProject?.Id ?? "",
            MeasurementId = source.Id,
            SampleId = source.Name,
            DeviceModel = Device.Model,
            DeviceSerialNumber = Device.SerialNumber,
            TargetValue = target,
            Unit = unit,
            Status = status,
            Result = result,
            Raw = $"{source.Angle20:0.###}/{source.Angle60:0.###}/{source.Angle85:0.###}",
            Timestamp = timestamp
        };
        // The shared variables read SampleId, Unit, Status, Result and Raw from the context, so
        // the context must be fully built before this call. Angle-specific keys are added
        // afterwards.
        AddCommonInputBridgeVariables(context, settings, timestamp);
        context.Variables["value"] = target;
        context.Variables["angle"] = angle.ToString(System.Globalization.CultureInfo.InvariantCulture);
        context.Variables["value20"] = InputBridgeContext.FormatNumber(source.Angle20, settings.DecimalPlaces);
        context.Variables["value60"] = InputBridgeContext.FormatNumber(source.Angle60, settings.DecimalPlaces);
        context.Variables["value85"] = InputBridgeContext.FormatNumber(source.Angle85, settings.DecimalPlaces);
        context.Variables["status20"] = source.Status20;
        context.Variables["status60"] = source.Status60;
        context.Variables["status85"] = source.Status85;
        return context;
    }

    private InputBridgeContext BuildReflectanceInputBridgeContext(InputBridgeSettingsData settings)
    {
        var source = LatestMeasurement ?? CreateEmptyMeasurement();
        var timestamp = ParseMeasurementTimestamp(source.Timestamp);
        // An opacity record carries its result in Angle60. Any other reflectance reading prefers
        // the live _reflectanceCurrentValue and uses Angle60 only when that is null.
        var value = string.Equals(source.Type, "opacity", System.StringComparison.OrdinalIgnoreCase)
            ? source.Angle60
            : _reflectanceCurrentValue ?? source.Angle60;
        // Reflectance always reports "%" and ignores the IncludeUnit setting.
        var unit = "%";
        var target = InputBridgeContext.FormatNumber(value, settings.DecimalPlaces);
        var status = source.Status ?? "";
        var context = new InputBridgeContext
        {
            ProjectId = ActiveProject?.Id ?? "",
            MeasurementId = source.Id,
            SampleId = source.Name,
            DeviceModel = Device.Model,
            DeviceSerialNumber = Device.SerialNumber,
            TargetValue = target,
            Unit = unit,
            Status = status,
            Result = status.Equals("pass", System.StringComparison.OrdinalIgnoreCase)
                ? "OK"
                : status.Equals("fail", System.StringComparison.OrdinalIgnoreCase)
                    ? "NG"
                    : "",
            Raw = string.Equals(source.Type, "opacity", System.StringComparison.OrdinalIgnoreCase)
                ? $"{source.Angle20:0.###}/{source.Angle60:0.###}/{source.Angle85:0.###}"
                : $"{value:0.###}",
            Timestamp = timestamp
        };
        AddCommonInputBridgeVariables(context, settings, timestamp);
        context.Variables["value"] = target;
        context.Variables["unit"] = context.Unit;
        context.Variables["channel"] = "0/45";
        context.Variables["reflectance"] = InputBridgeContext.FormatNumber(_reflectanceCurrentValue ?? source.Angle60, settings.DecimalPlaces);
        // The cached opacity fields win when set. Otherwise an opacity record supplies its packed
        // values: the result from Angle60, black from Angle20 and white from Angle85. Any other
        // record gives 0.
        context.Variables["opacity"] = InputBridgeContext.FormatNumber(_reflectanceOpacityResultValue ?? (source.Type == "opacity" ? source.Angle60 : 0), settings.DecimalPlaces);
        context.Variables["black_reflectance"] = InputBridgeContext.FormatNumber(_reflectanceOpacityBlackValue ?? (source.Type == "opacity" ? source.Angle20 : 0), settings.DecimalPlaces);
        context.Variables["white_reflectance"] = InputBridgeContext.FormatNumber(_reflectanceOpacityWhiteValue ?? (source.Type == "opacity" ? source.Angle85 : 0), settings.DecimalPlaces);
        context.Variables["type"] = source.Type;
        return context;
    }

    private InputBridgeContext BuildTransmittanceInputBridgeContext(InputBridgeSettingsData settings)
    {
        var source = LatestMeasurement ?? CreateEmptyMeasurement();
        var timestamp = ParseMeasurementTimestamp(source.Timestamp);
        // Live transmittance values win. When they are null the stored record is read, with the
        // value in Angle60 and the raw reading in Angle20.
        var value = _transmittanceCurrentValue ?? source.Angle60;
        var raw = _transmittanceRawValue ?? source.Angle20;
        // The difference comes from the live calculation first. It then falls back to Angle85, but
        // only when a standard exists and the record is not itself a standard; otherwise it stays
        // null and is sent as an empty string.
        var difference = GetTransmittanceDifferenceValue()
            ?? (StandardMeasurement is null || string.Equals(source.Type, "standard", System.StringComparison.OrdinalIgnoreCase)
                ? null
                : source.Angle85);
        var unit = "%";
        var target = InputBridgeContext.FormatNumber(value, settings.DecimalPlaces);
        var rawText = InputBridgeContext.FormatNumber(raw, settings.DecimalPlaces);
        var differenceText = difference.HasValue
            ? InputBridgeContext.FormatNumber(difference.Value, settings.DecimalPlaces)
            : "";
        var status = source.Status ?? "";
        var context = new InputBridgeContext
        {
            ProjectId = ActiveProject?.Id ?? "",
            MeasurementId = source.Id,
            SampleId = source.Name,
            DeviceModel = Device.Model,
            DeviceSerialNumber = Device.SerialNumber,
            TargetValue = target,
            Unit = unit,
            Status = status,
            Result = status.Equals("pass", System.StringComparison.OrdinalIgnoreCase)
                ? "OK"
                : status.Equals("fail", System.StringComparison.OrdinalIgnoreCase)
                    ? "NG"
                    : "",
            Raw = $"{target}/{rawText}/{_transmittanceCurrentChannel}",
            Timestamp = timestamp
        };
        AddCommonInputBridgeVariables(context, settings, timestamp);
        context.Variables["value"] = target;
        context.Variables["unit"] = context.Unit;
        context.Variables["transmittance"] = target;
        context.Variables["raw_transmittance"] = rawText;
        context.Variables["delta_transmittance"] = differenceText;
        // The standard's transmittance is read from its Angle60 and is left empty when no standard
        // is selected.
        context.Variables["standard_transmittance"] = StandardMeasurement is null
            ? ""
            : InputBridgeContext.FormatNumber(StandardMeasurement.Angle60, settings.DecimalPlaces);
        context.Variables["channel"] = _transmittanceCurrentChannel;
        context.Variables["channel_name"] = GetTransmittanceChannelName(_transmittanceCurrentChannel);
        context.Variables["type"] = source.Type;
        return context;
    }

    private InputBridgeContext BuildColorimeterInputBridgeContext(InputBridgeSettingsData settings)
    {
        // The null-forgiving operator relies on BuildInputBridgeContext, which reaches this
        // builder only when LatestColorimeterMeasurement is non-null.
        var source = LatestColorimeterMeasurement!;
        var timestamp = ParseMeasurementTimestamp(source.Timestamp);
        // ΔE00 is the colorimeter's main value. It also fills the "delta_e00" and "delta_e"
        // variables below.
        var target = InputBridgeContext.FormatNumber(source.DeltaE00, settings.DecimalPlaces);
        var unit = settings.IncludeUnit ? "dE" : "";
        var status = source.Status ?? "";
        var result = status.Equals("pass", System.StringComparison.OrdinalIgnoreCase)
            ? "OK"
            : status.Equals("fail", System.StringComparison.OrdinalIgnoreCase)
                ? "NG"
                : "";
        var context = new InputBridgeContext
        {
            ProjectId = ActiveProject?.Id ?? "",
            MeasurementId = source.Id,
            SampleId = source.Name,
            DeviceModel = Device.Model,
            DeviceSerialNumber = Device.SerialNumber,
            TargetValue = target,
            Unit = unit,
            Status = status,
            Result = result,
            Raw = $"{source.L:0.###}/{source.A:0.###}/{source.B:0.###}/{source.DeltaE00:0.###}",
            Timestamp = timestamp
        };
        AddCommonInputBridgeVariables(context, settings, timestamp);
        context.Variables["value"] = target;
        context.Variables["x"] = InputBridgeContext.FormatNumber(source.X, settings.DecimalPlaces);
        context.Variables["y"] = InputBridgeContext.FormatNumber(source.Y, settings.DecimalPlaces);
        context.Variables["z"] = InputBridgeContext.FormatNumber(source.Z, settings.DecimalPlaces);
        context.Variables["l"] = InputBridgeContext.FormatNumber(source.L, settings.DecimalPlaces);
        context.Variables["a"] = InputBridgeContext.FormatNumber(source.A, settings.DecimalPlaces);
        context.Variables["b"] = InputBridgeContext.FormatNumber(source.B, settings.DecimalPlaces);
        context.Variables["c"] = InputBridgeContext.FormatNumber(source.C, settings.DecimalPlaces);
        context.Variables["h"] = InputBridgeContext.FormatNumber(source.H, settings.DecimalPlaces);
        context.Variables["delta_l"] = InputBridgeContext.FormatNumber(source.DeltaL, settings.DecimalPlaces);
        context.Variables["delta_a"] = InputBridgeContext.FormatNumber(source.DeltaA, settings.DecimalPlaces);
        context.Variables["delta_b"] = InputBridgeContext.FormatNumber(source.DeltaB, settings.DecimalPlaces);
        context.Variables["delta_e76"] = InputBridgeContext.FormatNumber(source.DeltaE76, settings.DecimalPlaces);
        context.Variables["delta_e00"] = target;
        context.Variables["delta_e"] = target;
        context.Variables["hex"] = source.Hex;
        context.Variables["type"] = source.Type;
        context.Variables["type_text"] = source.TypeText;
        return context;
    }

    /// <summary>
    /// Fills the template keys shared by every product mode. Builders run it before adding their
    /// own keys, so a builder that writes the same key afterwards overrides the value set here.
    /// </summary>
    private void AddCommonInputBridgeVariables(
        InputBridgeContext context,
        InputBridgeSettingsData settings,
        System.DateTime timestamp)
    {
        context.Variables["unit"] = context.Unit;
        // Dates use the invariant culture and fixed patterns, so templates get the same text
        // whatever the UI language is.
        context.Variables["date"] = timestamp.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        context.Variables["time"] = timestamp.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        context.Variables["datetime"] = timestamp.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        context.Variables["device_id"] = Device.SerialNumber;
        context.Variables["device_name"] = Device.Model;
        context.Variables["sn"] = Device.SerialNumber;
        context.Variables["sample_id"] = context.SampleId;
        // The operator falls back from display name to email, then to an empty string when no user
        // is signed in.
        context.Variables["operator"] = CurrentUser?.DisplayName ?? CurrentUser?.Email ?? "";
        context.Variables["status"] = context.Status;
        context.Variables["result"] = context.Result;
        context.Variables["raw"] = context.Raw;
        context.Variables["remark"] = "";
        context.Variables["profile"] = settings.ProfileName;
        // This counts every entry in Measurements. For an automatic capture the new sample is
        // already inserted when this runs, so it is included in the count.
        context.Variables["count"] = Measurements.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks the visible angles with non-zero values in the order 60, 20, 85. If none qualifies,
    /// visibility is ignored and the first non-zero value in the same order is used. For example,
    /// with 60° hidden, Angle60 = 50, Angle20 = 0 and Angle85 = 30 visible, the result is 85. An
    /// all-zero reading also returns 85.
    /// </summary>
    private int ResolvePrimaryGlossAngle(MeasurementItem measurement)
    {
        if (Is60Visible && measurement.Angle60 != 0)
        {
            return 60;
        }

        if (Is20Visible && measurement.Angle20 != 0)
        {
            return 20;
        }

        if (Is85Visible && measurement.Angle85 != 0)
        {
            return 85;
        }

        return measurement.Angle60 != 0
            ? 60
            : measurement.Angle20 != 0
                ? 20
                : 85;
    }

    private static System.DateTime ParseMeasurementTimestamp(string timestamp)
    {
        // Tries the current culture first, then the invariant culture. An unparseable or null
        // string falls back to the current local time rather than throwing.
        return System.DateTime.TryParse(
            timestamp,
            System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.DateTimeStyles.None,
            out var parsed)
            || System.DateTime.TryParse(
            timestamp,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out parsed)
            ? parsed
            : System.DateTime.Now;
    }

    private MeasurementItem CreateMeasurement(DateTime timestamp, double gloss20 = 0, double gloss60 = 0, double gloss85 = 0)
    {
        // The Id comes from the timestamp ticks, while the name only has second resolution, so two
        // readings in the same second share a name but still get different Ids if their ticks
        // differ.
        return new MeasurementItem
        {
            Id = timestamp.Ticks.ToString(),
            Name = $"SMP_{timestamp:HHmmss}",
            Timestamp = timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
            Angle20 = gloss20,
            Angle60 = gloss60,
            Angle85 = gloss85,
            Type = "sample",
            Tolerance20 = Tolerance20,
            Tolerance60 = Tolerance60,
            Tolerance85 = Tolerance85
        };
    }

    private void CommitMeasurement(MeasurementItem measurement, MeasurementCaptureTarget target)
    {
        // A standard capture skips evaluation and does not touch Measurements or the input bridge.
        if (target == MeasurementCaptureTarget.Standard)
        {
            AddStandardFromMeasurement(measurement);
        }
        else
        {
            // Evaluation and notification happen before the insert, and the insert happens before
            // the bridge capture, so the bridge context sees the status and the updated count.
            ApplyStatus(measurement);
            NotifyLatestEvaluationProperties();
            Measurements.Insert(0, measurement);
            CaptureInputBridgeMeasurement();
        }

        // The target goes back to Sample after every commit, so a standard request applies only to
        // the next committed reading.
        _pendingCaptureTarget = MeasurementCaptureTarget.Sample;
    }

    private void CaptureInputBridgeMeasurement()
    {
        // Every sample is queued to the bridge. The rest of the method only decides whether it is
        // also sent right away.
        var context = BuildInputBridgeContext();
        InputBridge.Enqueue(context);
        var settings = InputBridge.CreateSettingsSnapshot();
        if (!settings.Enabled || settings.IsPaused || !string.Equals(settings.TriggerMode, "auto", System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Automatic sends use allowDuplicate: false and are not awaited, so a failure or delay
        // does not hold up the capture path.
        _ = InputBridge.SendAsync(context, allowDuplicate: false);
    }

    private void AddStandardFromMeasurement(MeasurementItem measurement)
    {
        // The name uses the time of promotion, not the reading's timestamp, and all statuses are
        // cleared because a standard is never judged against itself.
        measurement.Name = $"STD_{DateTime.Now:HHmmss}";
        measurement.Type = "standard";
        measurement.Status = "";
        measurement.Status20 = "";
        measurement.Status60 = "";
        measurement.Status85 = "";
        // The standard takes the current tolerances, overwriting the ones copied when the reading
        // was created. Later samples are scored against these values.
        measurement.Tolerance20 = Tolerance20;
        measurement.Tolerance60 = Tolerance60;
        measurement.Tolerance85 = Tolerance85;
        Standards.Insert(0, measurement);
        SelectStandard(measurement);
        // The new standard also becomes the latest reading, so the status texts show "STD" and the
        // match text shows "--" until the next sample arrives.
        LatestMeasurement = measurement;
        OnPropertyChanged("CanAddStandard");
    }

    private string GetAngleStatusText(string status)
    {
        // The checks run in a fixed order: no standard means "No Std", a standard reading means
        // "STD", and only then is the per-angle status mapped. An unrecognised status shows as
        // Pending.
        if (StandardMeasurement is null)
        {
            return GetLocalizedString("未设标样", "No Std");
        }

        if (LatestMeasurement.Type == "standard")
        {
            return GetLocalizedString("标样", "STD");
        }

        return status switch
        {
            "pass" => GetLocalizedString("合格", "PASS"),
            "fail" => GetLocalizedString("不合格", "FAIL"),
            _ => GetLocalizedString("未判定", "Pending")
        };
    }

    private string GetStandardText(double? value)
    {
        return value.HasValue
            ? GetLocalizedString($"标准 {value.Value:F1}", $"Std {value.Value:F1}")
            : GetLocalizedString("标准 --", "Std --");
    }

    private static string GetDeltaText(double value, double? standard)
    {
        // The three-section format always shows a sign. For example, 52.34 against 50 gives "Δ
        // +2.3", 48 against 50 gives "Δ -2.0", and equal values give "Δ 0.0".
        return standard.HasValue ? $"Δ {value - standard.Value:+0.0;-0.0;0.0}" : "Δ --";
    }

    private static string GetToleranceText(double? value)
    {
        return value.HasValue ? $"±{value.Value:F1}" : "±--";
    }

    private string GetToleranceMatchText()
    {
        // No percentage is shown without a standard, or when the latest reading is itself the
        // standard.
        if (StandardMeasurement is null || LatestMeasurement.Type == "standard")
        {
            return "--";
        }

        var scores = new List<double>();
        AddToleranceScore(scores, Is20Visible, LatestMeasurement.Angle20, StandardMeasurement.Angle20, StandardMeasurement.Tolerance20);
        AddToleranceScore(scores, Is60Visible, LatestMeasurement.Angle60, StandardMeasurement.Angle60, StandardMeasurement.Tolerance60);
        AddToleranceScore(scores, Is85Visible, LatestMeasurement.Angle85, StandardMeasurement.Angle85, StandardMeasurement.Tolerance85);

        // Averages the per-angle scores of the visible angles. For example, 60° only, with
        // standard 50, tolerance 2 and reading 51, scores 0.5 and shows "50%". Adding a 20° angle
        // that matches exactly scores 1, giving an average of 0.75, shown as "75%".
        return scores.Count == 0 ? "--" : $"{scores.Average() * 100:F0}%";
    }

    private static void AddToleranceScore(List<double> scores, bool include, double value, double standard, double tolerance)
    {
        if (!include)
        {
            return;
        }

        var delta = Math.Abs(value - standard);
        // The score falls linearly from 1 at zero deviation to 0 at the tolerance edge and stays
        // at 0 beyond it. A zero or negative tolerance gives a pass/fail score with a tolerance of
        // 0.0001.
        var score = tolerance <= 0 ? (delta <= 0.0001 ? 1 : 0) : Math.Max(0, 1 - delta / tolerance);
        scores.Add(score);
    }

    private void NotifyLatestEvaluationProperties()
    {
        // These strings must match the bound property names exactly, because a misspelt name
        // raises a change that no binding listens for.
        OnPropertyChanged("CurrentStandardSummary");
        OnPropertyChanged("LatestOverallStatusText");
        OnPropertyChanged("LatestOverallStatusDetail");
        OnPropertyChanged("LatestStatus20Text");
        OnPropertyChanged("LatestStatus60Text");
        OnPropertyChanged("LatestStatus85Text");
        OnPropertyChanged("LatestStandard20Text");
        OnPropertyChanged("LatestStandard60Text");
        OnPropertyChanged("LatestStandard85Text");
        OnPropertyChanged("LatestDelta20Text");
        OnPropertyChanged("LatestDelta60Text");
        OnPropertyChanged("LatestDelta85Text");
        OnPropertyChanged("LatestTolerance20Text");
        OnPropertyChanged("LatestTolerance60Text");
        OnPropertyChanged("LatestTolerance85Text");
        OnPropertyChanged("LatestToleranceMatchText");
        OnPropertyChanged("LatestQc20Text");
        OnPropertyChanged("LatestQc60Text");
        OnPropertyChanged("LatestQc85Text");
        NotifyTransmittanceProperties();
        RefreshGlossDisplayViewModels();
    }

    public void RefreshLatestEvaluation()
    {
        // Only sample readings are re-evaluated. Standards and other types keep their statuses,
        // but the display is still refreshed below.
        if (LatestMeasurement.Type == "sample")
        {
            if (StandardMeasurement is null)
            {
                // Without a standard, all statuses are cleared so no earlier verdict stays
                // visible.
                LatestMeasurement.Status = "";
                LatestMeasurement.Status20 = "";
                LatestMeasurement.Status60 = "";
                LatestMeasurement.Status85 = "";
            }
            else
            {
                ApplyStatus(LatestMeasurement);
            }
        }

        NotifyLatestEvaluationProperties();
    }

    private void ApplyV3AngleMeasurement(GlossDataMessage message, int angle)
    {
        // A new measurement starts when nothing is pending, when this angle has already arrived (a
        // repeat marks a new reading), or when the packet falls outside the merge window counted
        // from the first packet. The old reading is flushed first, so it is committed with the
        // current capture target.
        if (_pendingV3Measurement is null
            || _pendingV3Angles.Contains(angle)
            || (message.Timestamp - _pendingV3MeasurementStartedAt).TotalMilliseconds > V3MeasurementMergeWindowMs)
        {
            FlushPendingV3Measurement();
            _pendingV3Measurement = CreateMeasurement(message.Timestamp);
            _pendingV3MeasurementStartedAt = message.Timestamp;
            _pendingV3Angles.Clear();
            CancelPendingV3VisibilityRefresh();
        }

        ApplyAngleValue(_pendingV3Measurement, angle, message);
        _pendingV3Angles.Add(angle);
        // Status is applied per angle, and only for sample captures, so a reading being captured
        // as a standard never gets a verdict.
        if (_pendingCaptureTarget == MeasurementCaptureTarget.Sample)
        {
            ApplyStatus(_pendingV3Measurement, angle);
        }
        SchedulePendingV3VisibilityRefresh();
    }

    /// <summary>
    /// Flushes at once when every angle the device supports has arrived. Otherwise it restarts the
    /// debounce timer, so each new packet gives the others time to arrive. For example, a device
    /// with 20° and 60° expects 2 angles: the 60° packet starts the timer, and the 20° packet
    /// flushes immediately.
    /// </summary>
    private void SchedulePendingV3VisibilityRefresh()
    {
        if (_pendingV3Angles.Count == 0)
        {
            return;
        }

        CancelPendingV3VisibilityRefresh();

        var expectedAngles = GetCurrentCapabilityAngleCount();
        if (_pendingV3Angles.Count >= expectedAngles)
        {
            FlushPendingV3Measurement();
            return;
        }

        var cts = new CancellationTokenSource();
        _pendingV3VisibilityCts = cts;
        // The task is not awaited. Its token source is stored so that a later packet, or a flush,
        // can cancel it.
        _ = ApplyPendingV3VisibilityAfterDelayAsync(cts);
    }

    private async Task ApplyPendingV3VisibilityAfterDelayAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(V3AngleVisibilityDebounceMs, cts.Token);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The reference check drops stale timers that were replaced or cancelled but still
                // reached this point. The count check skips readings that were already flushed.
                if (ReferenceEquals(_pendingV3VisibilityCts, cts) && _pendingV3Angles.Count > 0)
                {
                    FlushPendingV3Measurement();
                }
            });
        }
        catch (TaskCanceledException)
        {
            // A newer angle packet refreshed visibility after this short grace window.
        }
    }

    private int GetCurrentCapabilityAngleCount()
    {
        var count = 0;
        // An unknown device counts all three angles, so it waits for a full set or for the timer.
        if (CurrentDevice?.Has20Degree ?? true) count++;
        if (CurrentDevice?.Has60Degree ?? true) count++;
        if (CurrentDevice?.Has85Degree ?? true) count++;
        // A device reporting no angles still counts 1, so its first packet flushes straight away
        // instead of waiting for the timer.
        return Math.Max(count, 1);
    }

    private void CancelPendingV3VisibilityRefresh()
    {
        // Cancel, dispose and clear the field together, so no timer is left that could still flush
        // and the field never holds a disposed source.
        _pendingV3VisibilityCts?.Cancel();
        _pendingV3VisibilityCts?.Dispose();
        _pendingV3VisibilityCts = null;
    }

    private void FlushPendingV3Measurement()
    {
        // The guard makes repeated calls harmless, for example a timer and a full set of angles
        // that both try to flush.
        if (_pendingV3Measurement is null || _pendingV3Angles.Count == 0)
        {
            return;
        }

        CancelPendingV3VisibilityRefresh();
        // The angles that actually arrived are passed on, so angle visibility can follow what the
        // device measured.
        UseMeasuredAngles(_pendingV3Angles);
        // LatestMeasurement is set before the commit so that ApplyStatus recognises the reading as
        // the latest and refreshes the displayed evaluation.
        LatestMeasurement = _pendingV3Measurement;
        if (ActiveProductKind == ProductKind.Reflectance)
        {
            _reflectanceCurrentValue = _pendingV3Measurement.Angle60;
            NotifyReflectanceOpacityProperties();
        }
        // The commit resets the capture target to Sample, so the next pending reading is created
        // as a sample.
        CommitMeasurement(_pendingV3Measurement, _pendingCaptureTarget);
        _pendingV3Measurement = null;
        _pendingV3Angles.Clear();
        // The device command session is closed only after the complete reading is committed.
        FinishMeasureCommand();
    }

    private void StartMeasureCommandTimeout()
    {
        _deviceCommandSession.Begin();
    }

    private void FinishMeasureCommand()
    {
        _deviceCommandSession.Finish();
    }

    /// <summary>
    /// Copies only the matching angle's value from the message and leaves the other angles as they
    /// were. Any angle other than 20 or 85 is treated as 60.
    /// </summary>
    private static void ApplyAngleValue(MeasurementItem measurement, int angle, GlossDataMessage message)
    {
        switch (angle)
        {
            case 20:
                measurement.Angle20 = message.Gloss20;
                break;
            case 85:
                measurement.Angle85 = message.Gloss85;
                break;
            default:
                measurement.Angle60 = message.Gloss60;
                break;
        }
    }

    private void ApplyStatus(MeasurementItem measurement, int? angleDegrees = null)
    {
        // Without a standard the method does nothing, so existing statuses are neither cleared nor
        // changed. RefreshLatestEvaluation is the part that clears them.
        if (StandardMeasurement is null)
        {
            return;
        }

        // With no angle given, the visible angles are judged. With one angle given, only that
        // angle is judged, whatever its visibility.
        var include20 = angleDegrees is null ? Is20Visible : angleDegrees == 20;
        var include60 = angleDegrees is null ? Is60Visible : angleDegrees == 60;
        var include85 = angleDegrees is null ? Is85Visible : angleDegrees == 85;
        MeasurementEvaluator.ApplyStatus(measurement, StandardMeasurement, include20, include60, include85);

        // The display is refreshed only for the latest reading. Pending or background readings
        // update without raising property changes.
        if (ReferenceEquals(measurement, LatestMeasurement))
        {
            NotifyLatestEvaluationProperties();
        }
    }
}
