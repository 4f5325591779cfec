/*
 * One parsed frame's command, payload and wire format, defaulting to Legacy5AA5.
 */
namespace 光泽度Pro.Core.Protocols;

public record ProtocolFrame(byte Cmd, byte[] Data, DeviceFrameProtocol Protocol = DeviceFrameProtocol.Legacy5AA5);
