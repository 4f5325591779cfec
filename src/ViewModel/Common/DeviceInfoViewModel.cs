/*
 * Holds the display strings for an instrument-info panel and raises a change notification through
 * SetProperty whenever a private setter changes a value. Callers push state in through four update
 * methods. UpdateLocalization sets the captions, UpdateProduct sets the product names and
 * capabilities, UpdateDevice sets the identity fields and UpdateConnection sets the link fields.
 * UpdateProduct, UpdateDevice and UpdateConnection each rebuild IdentitySummary from the current
 * product, model and serial, so the summary reflects the latest state. Blank or placeholder-like
 * values are folded to "---" before display, and the language counts as Chinese unless it is "en".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Core.Models;

namespace 光泽度Pro.ViewModel.Common;

public sealed class DeviceInfoViewModel : ObservableObject
{
    private string _title = "";
    private string _modelLabel = "";
    private string _serialNumberLabel = "";
    private string _lastCalibrationLabel = "";
    private string _connectionLabel = "";

    private string _productDisplayName = "";
    private string _productShortName = "";
    private string _productKindKey = "";

    /// <summary>
    /// Starts as the "---" placeholder, and UpdateConnection checks for exactly this value to
    /// decide whether to show the product name instead.
    /// </summary>
    private string _modelName = "---";
    private string _serialNumber = "---";
    private string _lastCalibrationText = "";
    private string _deviceIconPath = "";

    private string _connectionStatusText = "";
    private string _connectionHintText = "";
    private string _transportText = "";
    private string _transportId = "";
    private string _connectionSummary = "---";
    private bool _isConnected;

    /// <summary>
    /// Stays "0%" whenever identity is hidden or no device is given.
    /// </summary>
    private string _batteryLevelText = "0%";
    private string _capabilitiesSummary = "";
    private string _identitySummary = "";

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string ModelLabel
    {
        get => _modelLabel;
        private set => SetProperty(ref _modelLabel, value);
    }

    public string SerialNumberLabel
    {
        get => _serialNumberLabel;
        private set => SetProperty(ref _serialNumberLabel, value);
    }

    public string LastCalibrationLabel
    {
        get => _lastCalibrationLabel;
        private set => SetProperty(ref _lastCalibrationLabel, value);
    }

    public string ConnectionLabel
    {
        get => _connectionLabel;
        private set => SetProperty(ref _connectionLabel, value);
    }

    public string ProductDisplayName
    {
        get => _productDisplayName;
        private set => SetProperty(ref _productDisplayName, value);
    }

    public string ProductShortName
    {
        get => _productShortName;
        private set => SetProperty(ref _productShortName, value);
    }

    public string ProductKindKey
    {
        get => _productKindKey;
        private set => SetProperty(ref _productKindKey, value);
    }

    public string ModelName
    {
        get => _modelName;
        private set => SetProperty(ref _modelName, value);
    }

    public string SerialNumber
    {
        get => _serialNumber;
        private set => SetProperty(ref _serialNumber, value);
    }

    public string LastCalibrationText
    {
        get => _lastCalibrationText;
        private set => SetProperty(ref _lastCalibrationText, value);
    }

    public string DeviceIconPath
    {
        get => _deviceIconPath;
        private set => SetProperty(ref _deviceIconPath, value);
    }

    public string ConnectionStatusText
    {
        get => _connectionStatusText;
        private set => SetProperty(ref _connectionStatusText, value);
    }

    public string ConnectionHintText
    {
        get => _connectionHintText;
        private set => SetProperty(ref _connectionHintText, value);
    }

    public string TransportText
    {
        get => _transportText;
        private set => SetProperty(ref _transportText, value);
    }

    public string TransportId
    {
        get => _transportId;
        private set => SetProperty(ref _transportId, value);
    }

    public string ConnectionSummary
    {
        get => _connectionSummary;
        private set => SetProperty(ref _connectionSummary, value);
    }

    public string BatteryLevelText
    {
        get => _batteryLevelText;
        private set => SetProperty(ref _batteryLevelText, value);
    }

    public string CapabilitiesSummary
    {
        get => _capabilitiesSummary;
        private set => SetProperty(ref _capabilitiesSummary, value);
    }

    public string IdentitySummary
    {
        get => _identitySummary;
        private set => SetProperty(ref _identitySummary, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set => SetProperty(ref _isConnected, value);
    }

    /// <summary>
    /// Only the captions change here, so after a language switch UpdateProduct must also be called
    /// to re-translate the product names and capability labels.
    /// </summary>
    public void UpdateLocalization(string language)
    {
        var zh = IsChinese(language);
        Title = zh ? "设备信息" : "Instrument Info";
        ModelLabel = zh ? "设备型号" : "Model";
        SerialNumberLabel = zh ? "序列号" : "S/N";
        LastCalibrationLabel = zh ? "上次校准" : "Last Cal";
        ConnectionLabel = zh ? "连接" : "Link";
    }

    /// <summary>
    /// ProductKindKey is copied unchanged whatever the language, while the names and capability
    /// labels follow it.
    /// </summary>
    public void UpdateProduct(ProductDefinition definition, string language)
    {
        var zh = IsChinese(language);
        ProductKindKey = definition.Key;
        ProductDisplayName = zh ? definition.DisplayNameZh : definition.DisplayNameEn;
        ProductShortName = zh ? definition.ShortNameZh : definition.ShortNameEn;
        CapabilitiesSummary = BuildCapabilitiesSummary(definition, zh);
        IdentitySummary = BuildIdentitySummary();
    }

    public void UpdateDevice(
        DeviceProfile? profile,
        Model.DeviceInfo? device,
        string lastCalibrationText,
        bool showIdentity)
    {
        // The device name wins over the profile's model name, which wins over the device's model
        // string, and blank or "Unknown" entries are skipped; for example, a Name of "  " with a
        // ModelName of "A1" gives "A1".
        ModelName = showIdentity
            ? FirstDisplayValue(device?.Name, profile?.ModelName, device?.Model)
            : "---";
        // Hiding identity resets every identity field to its placeholder, so values from a
        // previous device do not linger.
        SerialNumber = showIdentity ? NormalizePlaceholder(device?.SerialNumber) : "---";
        LastCalibrationText = showIdentity ? lastCalibrationText : "";
        DeviceIconPath = showIdentity ? profile?.DeviceIconPath ?? "" : "";
        // Negative battery readings are clamped, so a level of -1 displays as "0%".
        BatteryLevelText = showIdentity && device != null
            ? $"{Math.Max(0, device.BatteryLevel)}%"
            : "0%";
        IdentitySummary = BuildIdentitySummary();
    }

    public void UpdateConnection(
        string statusText,
        string hintText,
        bool isConnected,
        DeviceTransportKind? transportKind,
        string? transportId)
    {
        ConnectionStatusText = statusText;
        ConnectionHintText = hintText;
        IsConnected = isConnected;
        TransportText = transportKind.HasValue ? FormatTransportKind(transportKind.Value) : "";
        TransportId = transportId ?? "";
        ConnectionSummary = BuildConnectionSummary(isConnected, statusText, transportKind, transportId);
        // When the device is connected but no model name is known, the product display name stands
        // in for it, and a blank display name still leaves "---". A later UpdateDevice call with
        // showIdentity false resets it.
        if (isConnected && ModelName == "---")
        {
            ModelName = NormalizePlaceholder(ProductDisplayName);
        }
        IdentitySummary = BuildIdentitySummary();
    }

    /// <summary>
    /// The short product name is preferred over the display name. With short "", display "Meter",
    /// model "---" and serial "123" the result is "Meter / --- / 123". With no product name at all
    /// it is "--- / 123".
    /// </summary>
    private string BuildIdentitySummary()
    {
        var product = string.IsNullOrWhiteSpace(ProductShortName) ? ProductDisplayName : ProductShortName;
        var model = NormalizePlaceholder(ModelName);
        var serial = NormalizePlaceholder(SerialNumber);
        if (string.IsNullOrWhiteSpace(product))
        {
            return $"{model} / {serial}";
        }

        return $"{product} / {model} / {serial}";
    }

    /// <summary>
    /// When disconnected, the normalized status text is shown, so "Not Connected" becomes "---".
    /// When connected, Wifi with id "COM3" gives "WiFi TCP / COM3", a transport without a usable id
    /// gives only the transport name, and no transport kind falls back to the status text.
    /// </summary>
    private static string BuildConnectionSummary(
        bool isConnected,
        string statusText,
        DeviceTransportKind? transportKind,
        string? transportId)
    {
        if (!isConnected)
        {
            return NormalizePlaceholder(statusText);
        }

        var transport = transportKind.HasValue ? FormatTransportKind(transportKind.Value) : "";
        var endpoint = NormalizePlaceholder(transportId);
        if (!string.IsNullOrWhiteSpace(transport) && endpoint != "---")
        {
            return $"{transport} / {endpoint}";
        }

        return !string.IsNullOrWhiteSpace(transport) ? transport : NormalizePlaceholder(statusText);
    }

    /// <summary>
    /// Blank labels are dropped and the rest are joined with " / ", for example "Measure /
    /// History". An empty key list yields "".
    /// </summary>
    private static string BuildCapabilitiesSummary(ProductDefinition definition, bool zh)
    {
        var labels = definition.CapabilityKeys
            .Select(key => ToCapabilityLabel(key, zh))
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .ToArray();

        return labels.Length == 0
            ? ""
            : string.Join(" / ", labels);
    }

    /// <summary>
    /// An unrecognized key is returned as is, so a new capability still shows under its raw key,
    /// and a blank key is filtered out by the caller.
    /// </summary>
    private static string ToCapabilityLabel(string key, bool zh)
    {
        return key switch
        {
            "measure" => zh ? "测量" : "Measure",
            "history" => zh ? "历史" : "History",
            "standard" => zh ? "标准样" : "Standard",
            "calibration" => zh ? "校准" : "Calibration",
            "settings" => zh ? "设置" : "Settings",
            "factory" => zh ? "工厂" : "Factory",
            "report" => zh ? "报告" : "Report",
            "export" => zh ? "导出" : "Export",
            "cloudSync" => zh ? "云同步" : "Cloud Sync",
            "deviceHistorySync" => zh ? "设备历史" : "Device History",
            "sceneMapping" => zh ? "场景映射" : "Scene Mapping",
            _ => key
        };
    }

    /// <summary>
    /// Any kind other than BluetoothLe or Wifi is shown as "USB Serial".
    /// </summary>
    private static string FormatTransportKind(DeviceTransportKind kind)
    {
        return kind switch
        {
            DeviceTransportKind.BluetoothLe => "Bluetooth LE",
            DeviceTransportKind.Wifi => "WiFi TCP",
            _ => "USB Serial"
        };
    }

    /// <summary>
    /// Returns the first argument that normalizes to something other than "---", already trimmed,
    /// or "---" if none does.
    /// </summary>
    private static string FirstDisplayValue(params string?[] values)
    {
        foreach (var value in values)
        {
            var normalized = NormalizePlaceholder(value);
            if (normalized != "---")
            {
                return normalized;
            }
        }

        return "---";
    }

    /// <summary>
    /// Null, empty and whitespace become "---". Otherwise the trimmed value is compared with the
    /// placeholder words: the Chinese ones must match exactly and the English ones ignore case, so
    /// " unknown " gives "---" and " A1 " gives "A1".
    /// </summary>
    private static string NormalizePlaceholder(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "---";
        }

        var trimmed = value.Trim();
        return trimmed is "---" or "未连接" or "未知" ||
               trimmed.Equals("Not Connected", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            ? "---"
            : trimmed;
    }

    /// <summary>
    /// Anything other than "en" in any case counts as Chinese, including null, "" and "en-US".
    /// </summary>
    private static bool IsChinese(string language)
    {
        return !string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);
    }
}
