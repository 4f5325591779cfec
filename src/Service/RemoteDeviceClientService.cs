/*
 * Client end of the remote device channel. ConnectAsync names one device; SendCommandAsync then
 * sends a command tagged with a fresh request id and waits for the result carrying that id. The
 * base receive loop hands each incoming message to OnMessageAsync, which completes the matching
 * wait, and OnClosed fails every wait still open. _pending is shared by these three paths, and
 * each entry is removed by whichever finishes first.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using 光泽度Pro.Model;

namespace 光泽度Pro.Service;

/// <summary>
/// 远程客户端：经云端设备通道连到另一台电脑上网关公布的设备，发送命令并等待对应结果。
/// </summary>
public sealed class RemoteDeviceClientService : RemoteDeviceConnection
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);

    private readonly ConcurrentDictionary<string, TaskCompletionSource<RemoteDeviceCommandResult>> _pending = new();
    /// <summary>
    /// ClientWebSocket allows only one send in progress at a time, so concurrent commands queue
    /// here.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private string _deviceId = "";

    protected override string DisconnectedStatus => "远程设备已断开";

    public Task<bool> ConnectAsync(UserSession session, BoundDevice device, string url)
    {
        // Stored before opening so every later request carries this device id.
        _deviceId = device.DeviceId;
        return OpenAsync(session, url, new JsonObject
        {
            ["role"] = "client",
            ["deviceId"] = device.DeviceId
        }, "远程设备已连接");
    }

    public async Task<RemoteDeviceCommandResult> SendCommandAsync(string command)
    {
        var request = new RemoteDeviceCommand
        {
            RequestId = Guid.NewGuid().ToString("N"),
            DeviceId = _deviceId,
            Command = command
        };
        var socket = Socket;
        // Returns a failed result without registering or sending anything.
        if (socket == null || socket.State != WebSocketState.Open)
            return RemoteDeviceCommandResult.Fail(request.RequestId, request.DeviceId, "远程设备未连接");

        // Continuations run asynchronously, so completing this from the receive loop doesn't run
        // the caller's code on that loop.
        var pending = new TaskCompletionSource<RemoteDeviceCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so that a reply arriving quickly already finds its entry.
        _pending[request.RequestId] = pending;
        try
        {
            await _sendLock.WaitAsync();
            try
            {
                await SendAsync(socket, request);
            }
            finally
            {
                _sendLock.Release();
            }

            // WaitAsync throws TimeoutException after 20 s; the send above is not covered by this
            // limit.
            return await pending.Task.WaitAsync(CommandTimeout);
        }
        catch (TimeoutException)
        {
            return RemoteDeviceCommandResult.Fail(request.RequestId, request.DeviceId, "远程命令超时");
        }
        catch (Exception ex)
        {
            return RemoteDeviceCommandResult.Fail(request.RequestId, request.DeviceId, ex.Message);
        }
        finally
        {
            // The entry is removed on every exit path, so a reply arriving late finds nothing and
            // is dropped.
            _pending.TryRemove(request.RequestId, out _);
        }
    }

    protected override Task OnMessageAsync(ClientWebSocket socket, string text)
    {
        var result = JsonSerializer.Deserialize<RemoteDeviceCommandResult>(text, JsonOptions);
        // Results with unknown or already removed ids are ignored.
        if (result != null && _pending.TryRemove(result.RequestId, out var pending))
            pending.TrySetResult(result);
        return Task.CompletedTask;
    }

    protected override void OnClosed(string reason)
    {
        foreach (var (requestId, pending) in _pending)
        {
            // TryRemove keeps a request from being completed twice when a reply or the caller's
            // cleanup races with the close.
            if (_pending.TryRemove(requestId, out _))
                pending.TrySetResult(RemoteDeviceCommandResult.Fail(requestId, _deviceId, reason));
        }
    }
}
