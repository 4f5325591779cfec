// 云端替身的远程设备转发（/ws/devices）：网关连上后公布它的设备，客户端指定一台设备；
// 客户端的命令按设备 ID 转给持有它的网关，网关的结果按 requestId 转回发命令的客户端。
// 网关断开时，连着它设备的客户端被关闭并告知原因。
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class DeviceRelay
{
    private const string GatewayGoneMessage = "远程网关已断开";

    private readonly object _sync = new();
    private readonly Dictionary<string, Peer> _gateways = new();
    private readonly Dictionary<Peer, string> _clients = new();
    private readonly Dictionary<string, Peer> _requests = new();

    public bool IsOnline(string? deviceId)
    {
        lock (_sync) return deviceId != null && _gateways.ContainsKey(deviceId);
    }

    public async Task RunAsync(WebSocket socket)
    {
        var peer = new Peer(socket);
        var hello = JsonNode.Parse(await peer.ReceiveAsync() ?? "{}");
        if (hello?["role"]?.ToString() == "gateway")
            await RunGatewayAsync(peer, hello["devices"]?.AsArray() ?? new JsonArray());
        else
            await RunClientAsync(peer, hello?["deviceId"]?.ToString() ?? "");
    }

    private async Task RunGatewayAsync(Peer gateway, JsonArray devices)
    {
        lock (_sync)
        {
            foreach (var device in devices)
                _gateways[device?["deviceId"]?.ToString() ?? ""] = gateway;
        }
        await gateway.SendAsync(new JsonObject { ["ok"] = true });

        while (await gateway.ReceiveAsync() is { } text)
        {
            Peer? client;
            lock (_sync)
            {
                var requestId = JsonNode.Parse(text)?["requestId"]?.ToString() ?? "";
                _requests.Remove(requestId, out client);
            }
            if (client != null)
                await client.SendTextAsync(text);
        }

        List<Peer> orphans;
        lock (_sync)
        {
            var deviceIds = _gateways.Where(item => item.Value == gateway).Select(item => item.Key).ToList();
            deviceIds.ForEach(id => _gateways.Remove(id));
            orphans = _clients.Where(item => deviceIds.Contains(item.Value)).Select(item => item.Key).ToList();
        }
        foreach (var client in orphans)
            await client.CloseAsync(GatewayGoneMessage);
    }

    private async Task RunClientAsync(Peer client, string deviceId)
    {
        bool online;
        lock (_sync)
        {
            online = _gateways.ContainsKey(deviceId);
            if (online)
                _clients[client] = deviceId;
        }
        if (!online)
        {
            await client.SendAsync(new JsonObject { ["ok"] = false, ["message"] = $"设备 {deviceId} 不在线" });
            await client.CloseAsync("设备不在线");
            return;
        }
        await client.SendAsync(new JsonObject { ["ok"] = true });

        while (await client.ReceiveAsync() is { } text)
        {
            var command = JsonNode.Parse(text)?.AsObject() ?? new JsonObject();
            Peer? gateway;
            lock (_sync)
            {
                if (_gateways.TryGetValue(deviceId, out gateway))
                    _requests[command["requestId"]?.ToString() ?? ""] = client;
            }
            if (gateway != null)
                await gateway.SendTextAsync(text);
            else
                await client.SendAsync(new JsonObject
                {
                    ["requestId"] = command["requestId"]?.ToString(),
                    ["deviceId"] = deviceId,
                    ["success"] = false,
                    ["message"] = GatewayGoneMessage
                });
        }

        lock (_sync) _clients.Remove(client);
    }

    /// <summary>一条 WebSocket 连接：整条收文本，发送串行。</summary>
    private sealed class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public async Task<string?> ReceiveAsync()
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == WebSocketState.CloseReceived)
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return null;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                        return Encoding.UTF8.GetString(message.ToArray());
                }
            }
            catch (WebSocketException)
            {
                return null;
            }
        }

        public Task SendAsync(JsonObject message) => SendTextAsync(message.ToJsonString());

        public async Task SendTextAsync(string text)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task CloseAsync(string reason)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, reason, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }
}
