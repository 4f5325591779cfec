/*
 * Sends one colorimeter command frame to the device after three checks: the active product must be
 * the colorimeter, the device must be connected, and no command session may be in flight. Each
 * failed check reports a localized message through the error callback and returns false without
 * sending. On USB serial the frame is wrapped before it is sent. The summary and event log are
 * updated, the session is begun, and the raw send is awaited. A failed send is reported and ends
 * the session.
 */
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Services;

namespace 光泽度Pro.ViewModel;

public sealed class ColorimeterCommandService
{
    /// <summary>
    /// Each dependency is a delegate called when it is used, so every send reads the owner's
    /// current product, connection and transport.
    /// </summary>
    private readonly Func<ProductKind> _activeProductKind;
    private readonly Func<bool> _isConnected;
    private readonly Func<DeviceTransportKind?> _transportKind;
    private readonly Func<byte[], Task<bool>> _sendRawDataAsync;
    private readonly DeviceCommandSession _commandSession;
    private readonly Action<string> _setConnectionError;
    private readonly Action<string> _setLastFrameSummary;
    private readonly Action<string, string, string> _addEventLog;
    private readonly Func<string, string, string> _localize;

    public ColorimeterCommandService(
        Func<ProductKind> activeProductKind,
        Func<bool> isConnected,
        Func<DeviceTransportKind?> transportKind,
        Func<byte[], Task<bool>> sendRawDataAsync,
        DeviceCommandSession commandSession,
        Action<string> setConnectionError,
        Action<string> setLastFrameSummary,
        Action<string, string, string> addEventLog,
        Func<string, string, string> localize)
    {
        _activeProductKind = activeProductKind;
        _isConnected = isConnected;
        _transportKind = transportKind;
        _sendRawDataAsync = sendRawDataAsync;
        _commandSession = commandSession;
        _setConnectionError = setConnectionError;
        _setLastFrameSummary = setLastFrameSummary;
        _addEventLog = addEventLog;
        _localize = localize;
    }

    public async Task<bool> SendAsync(byte[] frame, string actionText)
    {
        if (_activeProductKind() != ProductKind.Colorimeter)
        {
            _setConnectionError(_localize("请先切换到色差仪产品", "Switch to Colorimeter first"));
            return false;
        }

        if (!_isConnected())
        {
            _setConnectionError(_localize("设备未连接，无法发送色差仪指令", "Device is not connected"));
            return false;
        }

        if (_commandSession.IsInFlight)
        {
            _setConnectionError(_localize("设备指令进行中，请稍候", "A device command is already in progress"));
            return false;
        }

        // Only UsbSerial wraps the frame; any other transport, or a null transport, sends the
        // frame as given.
        var payload = _transportKind() == DeviceTransportKind.UsbSerial
            ? ColorimeterProtocol.WrapUsbCommand(frame)
            : frame;

        _setLastFrameSummary(actionText);
        _addEventLog("TX", actionText + "  " + BitConverter.ToString(payload), "info");
        DeviceCommunicationService.LogSerialDebug($"Colorimeter command requested {BitConverter.ToString(payload)}");
        // Finish below runs only when the send reports failure; after a successful send the
        // session is left as Begin set it.
        _commandSession.Begin();

        var success = await _sendRawDataAsync(payload);
        if (!success)
        {
            var failed = _localize("色差仪指令发送失败", "Colorimeter command failed to send");
            _setConnectionError(failed);
            _setLastFrameSummary(failed);
            _addEventLog("ERR", failed, "error");
            _commandSession.Finish();
        }

        return success;
    }
}
