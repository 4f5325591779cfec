// 光泽度Pro 主 ViewModel（MVVM 框架）
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Models;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Services;
using 光泽度Pro.ViewModel.Common;

namespace 光泽度Pro.ViewModel;

/// <summary>
/// Holds the options a user picks from when choosing a device port or a product, and the part of
/// MainViewModel that applies incoming transmittance, gloss and device-identity messages to the
/// current measurement and device state. DevicePortOption derives transport badge text, colours and
/// descriptions from its transport kind. Gloss messages reach ApplyGlossMeasurement on the UI
/// dispatcher when there is one; transmittance results and identity frames update cached fields,
/// then refresh bound properties. Static tables pair colorimeter setting labels with integer codes
/// and map known gloss meter model names to the angles each model measures.
/// </summary>
public class DevicePortOption
{
    public DevicePortOption(
        DeviceTransportKind kind,
        string portName,
        string displayName,
        string description,
        string modelName = "",
        string serialNumber = "",
        ProductKind productKind = ProductKind.Unknown,
        ProductProbeResult? probeResult = null)
    {
        Kind = kind;
        PortName = portName;
        DisplayName = displayName;
        Description = description;
        ModelName = modelName;
        SerialNumber = serialNumber;
        ProductKind = productKind;
        ProbeResult = probeResult;
    }

    public DeviceTransportKind Kind { get; }

    public string PortName { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public string ModelName { get; }

    public string SerialNumber { get; }

    public ProductKind ProductKind { get; }

    public ProductProbeResult? ProbeResult { get; }

    /// <summary>
    /// Joins the transport kind name and the port name, so the same port name under two transports
    /// gives two different keys; for example Wifi with "COM5" gives "Wifi:COM5".
    /// </summary>
    public string SelectionKey => $"{Kind}:{PortName}";

    /// <summary>
    /// Any kind other than BluetoothLe or Wifi falls through to the USB badge, and the three
    /// properties below use the same fallback.
    /// </summary>
    public string TransportBadgeText => Kind switch
    {
        DeviceTransportKind.BluetoothLe => "BLE",
        DeviceTransportKind.Wifi => "WiFi",
        _ => "USB"
    };

    public string TransportBadgeBackground => Kind switch
    {
        DeviceTransportKind.BluetoothLe => "#1D4ED8",
        DeviceTransportKind.Wifi => "#047857",
        _ => "#7C3AED"
    };

    public string TransportBadgeBorder => Kind switch
    {
        DeviceTransportKind.BluetoothLe => "#60A5FA",
        DeviceTransportKind.Wifi => "#34D399",
        _ => "#C4B5FD"
    };

    public string TransportDescription => Kind switch
    {
        DeviceTransportKind.BluetoothLe => "Bluetooth LE",
        DeviceTransportKind.Wifi => "WiFi",
        _ => "USB Serial"
    };

    /// <summary>
    /// The descriptor carries every constructor value except ProbeResult, which is not passed on.
    /// </summary>
    public DeviceTransportDescriptor ToDescriptor()
    {
        return new DeviceTransportDescriptor(Kind, PortName, DisplayName, Description, ModelName, SerialNumber, ProductKind);
    }

    public override string ToString() => DisplayName;
}

public class ProductSelectionOption
{
    public ProductSelectionOption(ProductKind kind, string displayName, string shortName)
    {
        Kind = kind;
        DisplayName = displayName;
        ShortName = shortName;
    }

    public ProductKind Kind { get; }

    public string DisplayName { get; }

    public string ShortName { get; }

    /// <summary>
    /// Only the exact, case-sensitive string "zh" selects the Chinese names; "ZH", "zh-CN" or an
    /// empty string all give the English names.
    /// </summary>
    public static ProductSelectionOption From(ProductDefinition definition, string language)
    {
        var zh = language == "zh";
        return new ProductSelectionOption(
            definition.Kind,
            zh ? definition.DisplayNameZh : definition.DisplayNameEn,
            zh ? definition.ShortNameZh : definition.ShortNameEn);
    }

    public override string ToString() => DisplayName;
}

public partial class MainViewModel : ObservableObject,
    IRecipient<GlossDataMessage>,
    IRecipient<TransmittanceDataMessage>,
    IRecipient<TransmittanceDeviceInfoMessage>,
    IRecipient<DeviceIdentifiedMessage>,
    IDisposable
{
    /// <summary>
    /// Any status other than "ok" in any letter case is stored, shown as the connection error, and
    /// ends the measure command without committing a measurement. On success the single-angle
    /// layout puts the transmittance in the 60° slot, the raw value in Angle20 and the difference
    /// from the pending capture target in Angle85.
    /// </summary>
    private void ApplyTransmittanceMeasurement(TransmittanceDataMessage message)
    {
        if (!message.Status.Equals("Ok", StringComparison.OrdinalIgnoreCase) &&
            !message.Status.Equals("ok", StringComparison.OrdinalIgnoreCase))
        {
            _transmittanceStatus = message.Status;
            LastConnectionError = TransmittanceStatusText;
            NotifyTransmittanceProperties();
            FinishMeasureCommand();
            return;
        }

        // An empty channel list keeps the channels already known rather than clearing them.
        if (message.SupportedChannels.Count > 0)
        {
            ApplyTransmittanceSupportedChannels(message.SupportedChannels);
        }

        _transmittanceCurrentValue = message.Transmittance;
        _transmittanceRawValue = message.RawTransmittance;
        _transmittanceCurrentChannel = NormalizeTransmittanceChannel(message.Channel);
        _transmittanceStatus = "ok";
        // The measured angle set is narrowed to 60° before the measurement is built, so the
        // measurement is created under the one-angle layout that holds the transmittance.
        UseMeasuredAngles(new[] { 60 });
        LatestMeasurement = CreateMeasurement(message.Timestamp, 0, message.Transmittance, 0);
        LatestMeasurement.Angle20 = message.RawTransmittance;
        LatestMeasurement.Angle85 = CalculateTransmittanceDifference(message.Transmittance, _pendingCaptureTarget);
        LatestMeasurement.Channel = _transmittanceCurrentChannel;
        CommitMeasurement(LatestMeasurement, _pendingCaptureTarget);
        NotifyTransmittanceProperties();
        FinishMeasureCommand();
    }

    /// <summary>
    /// Without an application dispatcher the message is applied at once on the calling thread;
    /// otherwise BeginInvoke queues it on the UI thread, and this method returns before it is
    /// applied.
    /// </summary>
    public void Receive(GlossDataMessage message)
    {
        if (Application.Current?.Dispatcher is null)
        {
            ApplyGlossMeasurement(message);
            return;
        }

        Application.Current.Dispatcher.BeginInvoke(() => ApplyGlossMeasurement(message));
    }

    /// <summary>
    /// A message taken by the reflectance-opacity capture is not treated as a gloss reading. A
    /// message carrying one angle goes to the per-angle path; a full frame first flushes any
    /// pending per-angle measurement, then takes its angle list from the message or, when the
    /// message lists none, from the device capability.
    /// </summary>
    private void ApplyGlossMeasurement(GlossDataMessage message)
    {
        if (TryApplyReflectanceOpacityCapture(message))
        {
            FinishMeasureCommand();
            return;
        }

        if (message.AngleDegrees is { } incomingAngle)
        {
            ApplyV3AngleMeasurement(message, incomingAngle);
        }
        else
        {
            FlushPendingV3Measurement();
            if (message.AvailableAngles.Count > 0)
            {
                UseMeasuredAngles(message.AvailableAngles);
            }
            else
            {
                UseDeviceCapabilityAngles();
            }

            LatestMeasurement = CreateMeasurement(message.Timestamp, message.Gloss20, message.Gloss60, message.Gloss85);
            // In reflectance mode the 60° reading also serves as the current reflectance value
            // shown in the reflectance-opacity properties.
            if (ActiveProductKind == ProductKind.Reflectance)
            {
                _reflectanceCurrentValue = LatestMeasurement.Angle60;
                NotifyReflectanceOpacityProperties();
            }

            CommitMeasurement(LatestMeasurement, _pendingCaptureTarget);
            FinishMeasureCommand();
        }
    }

    /// <summary>
    /// A blank model name falls back to the transmittance product's display name, and a blank
    /// serial number keeps the serial already stored. The battery level is clamped to 0–100, so 120
    /// becomes 100 and -5 becomes 0.
    /// </summary>
    private void ApplyTransmittanceIdentity(TransmittanceDeviceInfoMessage message)
    {
        ApplyTransmittanceSupportedChannels(message.SupportedChannels);
        Device.Model = string.IsNullOrWhiteSpace(message.ModelName)
            ? GetProductDisplayName(ProductKind.Transmittance)
            : message.ModelName;
        if (!string.IsNullOrWhiteSpace(message.SerialNumber))
        {
            Device.SerialNumber = message.SerialNumber;
        }

        Device.BatteryLevel = Math.Clamp(message.BatteryPercent, 0, 100);
        RefreshCommonDeviceInfo();
    }

    /// <summary>
    /// Each entry pairs an illuminant label with an integer code. Here every code equals the
    /// entry's position in the array, so "D65" at index 5 has code 5.
    /// </summary>
    private static readonly (string Label, int Code)[] ColorimeterIlluminantDefinitions =
    [
        ("A", 0), ("B", 1), ("C", 2),
        ("D50", 3), ("D55", 4), ("D65", 5), ("D75", 6),
        ("F1", 7), ("F2", 8), ("F3", 9), ("F4", 10), ("F5", 11), ("F6", 12),
        ("F7", 13), ("F8", 14), ("F9", 15), ("F10", 16), ("F11", 17), ("F12", 18),
        ("CWF", 19), ("U30", 20), ("U35", 21), ("DLF", 22), ("NBF", 23), ("TL83", 24)
    ];

    /// <summary>
    /// Two observer angles, coded 0 for 2° and 1 for 10°.
    /// </summary>
    private static readonly (string Label, int Code)[] ColorimeterObserverDefinitions =
    [
        ("2°", 0),
        ("10°", 1)
    ];

    /// <summary>
    /// Color space and index labels, coded in order from 0 for "CIE-Lab" to 26 for "Metamerism".
    /// </summary>
    private static readonly (string Label, int Code)[] ColorimeterColorSpaceDefinitions =
    [
        ("CIE-Lab", 0), ("CIE-Lch", 1), ("Hunter-Lab", 2), ("Luv", 3), ("XYZ", 4), ("Yxy", 5),
        ("RGB", 6), ("Munsell", 7), ("CMYK", 8), ("Yellowness", 9), ("Blackness", 10),
        ("Whiteness ASTM", 11), ("Whiteness CIE", 12), ("Whiteness GANZ", 13), ("Whiteness Hunter", 14), ("Whiteness Taube", 15),
        ("Whiteness Berger", 16), ("Whiteness R457", 17), ("Whiteness GB/T17644", 18), ("ITA°", 19),
        ("HSB", 20), ("HSL", 21), ("LRV", 22), ("Opacity", 23), ("Tinting Strength", 24),
        ("Color Fastness", 25), ("Metamerism", 26)
    ];

    /// <summary>
    /// Color difference formulas; "dE*00" has code 2 even though it comes before "dE*94" by name.
    /// </summary>
    private static readonly (string Label, int Code)[] ColorimeterFormulaDefinitions =
    [
        ("dE*ab", 0), ("dE*cmc", 1), ("dE*00", 2), ("dE*94", 3)
    ];

    private static readonly (string Label, int Code)[] ColorimeterLanguageDefinitions =
    [
        ("Chinese", 0), ("English", 1)
    ];

    /// <summary>
    /// Maps a model name to the angles it measures, as 20°, 60° and 85° flags. The dictionary uses
    /// the default case-sensitive string comparison, so only an exact name matches; "SMN20/85", for
    /// example, gives 20° and 85° but not 60°.
    /// </summary>
    private static readonly Dictionary<string, (bool Has20, bool Has60, bool Has85)> DeviceModelDatabase = new()
    {
        { "GL-2060", (true, true, true) },
        { "GL-2060A", (true, true, true) },
        { "GL-2060B", (true, true, true) },
        { "GL-60", (false, true, false) },
        { "GL-60A", (false, true, false) },
        { "GL-20", (true, false, false) },
        { "GL-85", (false, false, true) },
        { "GLOSS-1", (true, true, true) },
        { "GLOSS-PRO", (true, true, true) },
        { "SMN20", (true, false, false) },
        { "SMN60", (false, true, false) },
        { "SMN85", (false, false, true) },
        { "SMN20/60", (true, true, false) },
        { "SMN20/85", (true, false, true) },
        { "SMN60/85", (false, true, true) },
        { "SMN20/60/85", (true, true, true) },
        { "SMN_R", (false, true, false) },
        { "SMN-PRO", (true, true, true) }
    };

    /// <summary>
    /// Pairs a USB port name with the product probe result found on that port.
    /// </summary>
    private sealed record UsbPortSearchResult(string PortName, ProductProbeResult ProbeResult);
}
