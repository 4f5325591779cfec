/*
 * Shared WebSocket plumbing for the gateway and the client. OpenAsync closes any earlier channel,
 * connects with the session's bearer token, sends the hello and accepts the channel only when the
 * reply has ok set to true. It then starts ReceiveLoopAsync in the background, which passes every
 * later message to the subclass's OnMessageAsync one at a time. A local DisconnectAsync and a
 * remote close or error both end in OnClosed and a StatusChanged report. The cancellation set by
 * DisconnectAsync stops the loop from reporting a close that was requested locally.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using 光泽度Pro.Model;

namespace 光泽度Pro.Service;

/// <summary>
/// 远程设备通道（网关与客户端共用）：连接云端设备 WebSocket（Bearer 令牌），先发一条自我介绍
/// （网关公布设备 / 客户端指定设备），云端答 {ok, message}；之后每条文本消息是一个 JSON 命令或结果。
/// </summary>
public abstract class RemoteDeviceConnection
{
    /// <summary>
    /// Web defaults write camelCase names and read property names without regard to case.
    /// </summary>
    protected static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cancellation;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public event Action<string>? StatusChanged;
    public event Action<string>? ErrorOccurred;

    protected ClientWebSocket? Socket => _socket;

    /// <summary>通道断开时的状态文字。</summary>
    protected abstract string DisconnectedStatus { get; }

    /// <summary>处理云端转来的一条消息。</summary>
    protected abstract Task OnMessageAsync(ClientWebSocket socket, string text);

    /// <summary>通道断开（主动或被动）后调用。</summary>
    protected virtual void OnClosed(string reason)
    {
    }

    protected async Task<bool> OpenAsync(UserSession session, string url, JsonObject hello, string connectedStatus)
    {
        await DisconnectAsync();
        var socket = new ClientWebSocket();
        try
        {
            socket.Options.SetRequestHeader("Authorization", $"Bearer {session.AccessToken}");
            await socket.ConnectAsync(new Uri(url), CancellationToken.None);
            await SendAsync(socket, hello);
            // A peer that closes instead of replying gives null; that becomes "{}" and is treated
            // as a rejection.
            var reply = JsonNode.Parse(await ReceiveAsync(socket) ?? "{}");
            // An ok value that is not a boolean makes GetValue throw, which ends up in the catch
            // below and returns false.
            if (reply?["ok"]?.GetValue<bool>() != true)
                throw new InvalidOperationException(reply?["message"]?.ToString() ?? "远程设备通道被拒绝");
        }
        catch (Exception ex)
        {
            // On failure, only ErrorOccurred fires. _socket stays cleared by the earlier
            // DisconnectAsync.
            socket.Dispose();
            ErrorOccurred?.Invoke(ex.Message);
            return false;
        }

        _socket = socket;
        _cancellation = new CancellationTokenSource();
        // Started without awaiting. The hello reply was already read, so the loop sees only later
        // messages.
        _ = ReceiveLoopAsync(socket, _cancellation.Token);
        StatusChanged?.Invoke(connectedStatus);
        return true;
    }

    public async Task DisconnectAsync()
    {
        var socket = _socket;
        if (socket == null)
            return;

        // Cleared first so IsConnected turns false and a repeated call returns at once.
        _socket = null;
        // Marks the close as local; the loop checks this token once its receive ends.
        _cancellation?.Cancel();
        OnClosed(DisconnectedStatus);
        StatusChanged?.Invoke(DisconnectedStatus);
        try
        {
            // 不回到调用线程：程序退出时界面线程在 Dispose 中同步等待本方法
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }

        // Disposing ends the loop's pending receive with an exception, and the cancelled token
        // makes the loop exit without a second report.
        socket.Dispose();
    }

    protected static Task SendAsync(ClientWebSocket socket, object message)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, JsonOptions));
        // Each message goes out as one complete UTF-8 text frame.
        return socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        var reason = "";
        try
        {
            // Each handler is awaited before the next receive. An exception from OnMessageAsync
            // also ends the loop and becomes the close reason.
            while (await ReceiveAsync(socket) is { } text)
                await OnMessageAsync(socket, text);

            reason = socket.CloseStatusDescription ?? "";
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }

        // Only a remote close or failure is reported below. _socket keeps the dead socket, so
        // IsConnected goes false through its state.
        if (token.IsCancellationRequested)
            return;

        reason = string.IsNullOrWhiteSpace(reason) ? DisconnectedStatus : reason;
        OnClosed(reason);
        ErrorOccurred?.Invoke(reason);
        StatusChanged?.Invoke(DisconnectedStatus);
    }

    /// <summary>收一条完整文本消息；连接关闭时（对方先关则回应关闭）返回 null。</summary>
    private static async Task<string?> ReceiveAsync(ClientWebSocket socket)
    {
        // Messages are assembled from 8 KiB pieces until EndOfMessage, so longer messages are
        // still read whole.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Answers a close started by the peer so the closing handshake completes.
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return null;
            }

            // Any frame other than close, text or binary, is appended and decoded as UTF-8.
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
