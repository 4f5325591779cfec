namespace 光泽度Pro.Core.Messages;

/// <summary>
/// 设备握手识别后发布的型号与序列号。
/// </summary>
public sealed class DeviceIdentifiedMessage
{
    public DeviceIdentifiedMessage(string modelName, string serialNumber)
    {
        ModelName = modelName;
        SerialNumber = serialNumber;
    }

    public string ModelName { get; }

    public string SerialNumber { get; }

    public string DisplayName => string.IsNullOrEmpty(SerialNumber) ? ModelName : $"{ModelName}-{SerialNumber}";
}

/// <summary>
/// 光泽度（及反射率，值放在 60°）测量数据。
/// </summary>
public sealed class GlossDataMessage
{
    public GlossDataMessage(
        double gloss20,
        double gloss60,
        double gloss85,
        int? angleDegrees = null,
        ushort? rawAd = null,
        IEnumerable<int>? availableAngles = null)
    {
        Gloss20 = gloss20;
        Gloss60 = gloss60;
        Gloss85 = gloss85;
        AngleDegrees = angleDegrees;
        RawAd = rawAd;
        AvailableAngles = availableAngles?.ToArray() ?? Array.Empty<int>();
        Timestamp = DateTime.Now;
    }

    public double Gloss20 { get; }

    public double Gloss60 { get; }

    public double Gloss85 { get; }

    public int? AngleDegrees { get; }

    public ushort? RawAd { get; }

    public IReadOnlyCollection<int> AvailableAngles { get; }

    public DateTime Timestamp { get; }
}

/// <summary>
/// 透光率测量数据。
/// </summary>
public sealed class TransmittanceDataMessage
{
    public TransmittanceDataMessage(
        double transmittance,
        double rawTransmittance,
        string channel,
        string channelName,
        string status,
        IReadOnlyCollection<string> supportedChannels)
    {
        Transmittance = transmittance;
        RawTransmittance = rawTransmittance;
        Channel = channel;
        ChannelName = channelName;
        Status = status;
        SupportedChannels = supportedChannels;
        Timestamp = DateTime.Now;
    }

    public double Transmittance { get; }

    public double RawTransmittance { get; }

    public string Channel { get; }

    public string ChannelName { get; }

    public string Status { get; }

    public IReadOnlyCollection<string> SupportedChannels { get; }

    public DateTime Timestamp { get; }
}

/// <summary>
/// 透光率仪设备信息。
/// </summary>
public sealed class TransmittanceDeviceInfoMessage
{
    public TransmittanceDeviceInfoMessage(
        string modelName,
        string serialNumber,
        IReadOnlyCollection<string> supportedChannels,
        int batteryPercent)
    {
        ModelName = modelName;
        SerialNumber = serialNumber;
        SupportedChannels = supportedChannels;
        BatteryPercent = batteryPercent;
    }

    public string ModelName { get; }

    public string SerialNumber { get; }

    public IReadOnlyCollection<string> SupportedChannels { get; }

    public int BatteryPercent { get; }
}
