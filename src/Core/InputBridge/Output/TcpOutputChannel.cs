/*
 * Opens a new TCP connection per send, writes the rendered payload as UTF-8 and closes it, with
 * one clamped timeout covering connect, write and flush.
 */
using 光泽度Pro.Core.InputBridge.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace 光泽度Pro.Core.InputBridge.Output;

/// <summary>
/// 把报文模板通过 TCP 发送到 Socket 网关、旧 MES 或工控中间件。
/// </summary>
public sealed class TcpOutputChannel : IInputBridgeOutputChannel
{
    /// <summary>
    /// 渠道唯一标识。
    /// </summary>
    public string ChannelKey => "tcp";

    /// <summary>
    /// 连接目标地址并写入报文，preview 为展开后的报文。
    /// </summary>
    public async Task<InputBridgeOutputResult> SendAsync(
        IReadOnlyList<InputBridgeOutputAction> actions,
        InputBridgeSettingsData settings,
        InputBridgeContext context,
        string preview,
        CancellationToken cancellationToken)
    {
        var host = settings.TcpHost?.Trim() ?? "";
        // Ports outside 1–65535 or a blank host fail before any connection attempt.
        if (host.Length == 0 || settings.TcpPort is < 1 or > 65535)
        {
            return InputBridgeOutputResult.Fail("TCP 输出失败：请先填写目标地址和端口");
        }

        // Appends CRLF when TcpAppendNewLine is set, so each send ends with a line break.
        var payload = settings.TcpAppendNewLine ? preview + "\r\n" : preview;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout is clamped to 1–60 seconds and shared by all three steps, not applied per
        // step.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.TcpTimeoutSeconds, 1, 60)));
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, settings.TcpPort, timeout.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.UTF8.GetBytes(payload), timeout.Token);
            await stream.FlushAsync(timeout.Token);
            return InputBridgeOutputResult.Ok($"TCP 已发送到 {host}:{settings.TcpPort}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the timeout's cancellation is reported here; a cancelled caller token
            // propagates.
            return InputBridgeOutputResult.Fail($"TCP 输出失败：连接 {host}:{settings.TcpPort} 超时");
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            // Socket and stream errors, such as a refused connection, become a failed result.
            return InputBridgeOutputResult.Fail($"TCP 输出失败：{ex.Message}");
        }
    }
}
