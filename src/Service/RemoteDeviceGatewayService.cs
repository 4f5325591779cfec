/*
 * Gateway end of the remote device channel. ConnectAsync announces the local devices; each command
 * arriving through the base receive loop goes to the injected handler, and its result is sent back
 * on the same socket. Because the loop awaits OnMessageAsync, commands run strictly one after
 * another.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using 光泽度Pro.Model;

namespace 光泽度Pro.Service;

/// <summary>
/// 远程网关：把本机连接的设备公布到云端设备通道，逐条执行转发来的命令并回送结果。
/// </summary>
public sealed class RemoteDeviceGatewayService : RemoteDeviceConnection
{
    private readonly Func<RemoteDeviceCommand, Task<RemoteDeviceCommandResult>> _handler;

    public RemoteDeviceGatewayService(Func<RemoteDeviceCommand, Task<RemoteDeviceCommandResult>> handler)
    {
        _handler = handler;
    }

    protected override string DisconnectedStatus => "远程网关已断开";

    public Task<bool> ConnectAsync(UserSession session, IEnumerable<RemoteGatewayDevice> devices, string url) =>
        OpenAsync(session, url, new JsonObject
        {
            ["role"] = "gateway",
            ["devices"] = JsonSerializer.SerializeToNode(devices.ToList(), JsonOptions)
        }, "远程网关已上线");

    protected override async Task OnMessageAsync(ClientWebSocket socket, string text)
    {
        var command = JsonSerializer.Deserialize<RemoteDeviceCommand>(text, JsonOptions);
        // A message that deserializes to null gets no reply.
        if (command == null)
            return;

        RemoteDeviceCommandResult result;
        try
        {
            result = await _handler(command);
        }
        catch (Exception ex)
        {
            // A handler exception becomes a failed result with the same request id, so the
            // client's wait ends without running into its timeout.
            result = RemoteDeviceCommandResult.Fail(command.RequestId, command.DeviceId, ex.Message);
        }

        await SendAsync(socket, result);
    }
}
