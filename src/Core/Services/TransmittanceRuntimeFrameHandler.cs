/*
 * Turns parsed transmittance protocol results into published messages. A device identity updates
 * the remembered channel list and publishes the model and a device-info message, and each Ok
 * measurement frame becomes a data message tagged with that channel list. The list persists across
 * calls until Reset, so measurements published after an identity reuse the channels it reported.
 * Frames for other products, non-Ok statuses and non-measurement frames are logged and skipped.
 */
using System.Globalization;
using System.Linq;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Transmittance;

namespace 光泽度Pro.Core.Services;

public sealed class TransmittanceRuntimeFrameHandler : IProductRuntimeFrameHandler
{
    private readonly Action<TransmittanceDataMessage> _publishData;
    private readonly Action<TransmittanceDeviceInfoMessage> _publishDeviceInfo;
    private readonly Action<string, string> _publishModel;
    private readonly Action<string> _log;
    /// <summary>
    /// This is the default channel list, used until a device identity supplies one and restored by
    /// Reset.
    /// </summary>
    private IReadOnlyCollection<string> _supportedChannels = new[] { "visible" };

    public TransmittanceRuntimeFrameHandler(
        Action<TransmittanceDataMessage> publishData,
        Action<TransmittanceDeviceInfoMessage> publishDeviceInfo,
        Action<string, string> publishModel,
        Action<string> log)
    {
        _publishData = publishData;
        _publishDeviceInfo = publishDeviceInfo;
        _publishModel = publishModel;
        _log = log;
    }

    public ProductKind Kind => ProductKind.Transmittance;

    public void Handle(ProductParseResult parseResult, byte[] rawBuffer)
    {
        if (parseResult.DeviceIdentity != null)
        {
            var identity = parseResult.DeviceIdentity;
            if (identity.RawProperties.TryGetValue("supportedChannels", out var channels) &&
                !string.IsNullOrWhiteSpace(channels))
            {
                // Splitting trims entries and drops blanks, so " a , ,b" yields a and b before
                // each is normalized, and names that normalize alike collapse into one.
                _supportedChannels = channels
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(TglChannels.Normalize)
                    .Distinct()
                    .ToArray();
            }

            _publishModel(identity.ModelName, identity.SerialNumber);
            // A missing or non-integer batteryPercent property becomes 0 rather than failing the
            // identity.
            int battery = identity.RawProperties.TryGetValue("batteryPercent", out var batteryText) &&
                          int.TryParse(batteryText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedBattery)
                ? parsedBattery
                : 0;
            _publishDeviceInfo(new TransmittanceDeviceInfoMessage(
                identity.ModelName,
                identity.SerialNumber,
                _supportedChannels,
                battery));
        }

        // When no complete frame was parsed, the bytes are only logged as hex; identity handling
        // above has already run.
        if (parseResult.Frames.Count == 0)
        {
            _log($"TGL RX buffered/no-frame: {BitConverter.ToString(rawBuffer)}");
            return;
        }

        foreach (var frame in parseResult.Frames)
        {
            if (frame.ProductKind != ProductKind.Transmittance)
            {
                continue;
            }

            // A non-Ok status is logged and skipped. An Ok status frame is not a measurement
            // either, so it falls through to the skip log below.
            if (frame.NativeFrame is TglFrameStatus status)
            {
                if (status != TglFrameStatus.Ok)
                {
                    _log($"TGL status={status}");
                    continue;
                }
            }

            if (frame.NativeFrame is not TglMeasurement measurement)
            {
                _log($"TGL frame skipped kind={frame.FrameKind} cmd=0x{frame.Command:X2}");
                continue;
            }

            _log($"TGL measure channel={measurement.Channel} raw={measurement.RawTransmittance.ToString("0.###", CultureInfo.InvariantCulture)} value={measurement.Transmittance.ToString("0.###", CultureInfo.InvariantCulture)} status={measurement.Status}");
            _publishData(new TransmittanceDataMessage(
                measurement.Transmittance,
                measurement.RawTransmittance,
                measurement.Channel,
                TglChannels.ToDisplayName(measurement.Channel),
                measurement.Status.ToString(),
                _supportedChannels));
        }
    }

    public void Reset()
    {
        _supportedChannels = new[] { "visible" };
    }
}
