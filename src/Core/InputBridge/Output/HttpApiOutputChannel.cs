/*
 * Sends the rendered template as the body of one HTTP request, with method, headers, content type
 * and timeout from settings, and maps the response status or error to a result.
 */
using 光泽度Pro.Core.InputBridge.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace 光泽度Pro.Core.InputBridge.Output;

/// <summary>
/// 按设置的方法、请求头和内容类型，把请求体模板上传到 HTTP 接口（MES/ERP/LIMS 等）。
/// </summary>
public sealed class HttpApiOutputChannel : IInputBridgeOutputChannel
{
    /// <summary>
    /// Timeout is disabled on the shared client so the per-request token below is the only time
    /// limit.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// 渠道唯一标识。
    /// </summary>
    public string ChannelKey => "http-api";

    /// <summary>
    /// 发送请求，preview 为展开后的请求体。
    /// </summary>
    public async Task<InputBridgeOutputResult> SendAsync(
        IReadOnlyList<InputBridgeOutputAction> actions,
        InputBridgeSettingsData settings,
        InputBridgeContext context,
        string preview,
        CancellationToken cancellationToken)
    {
        // Only absolute http or https URLs pass; surrounding spaces are trimmed first.
        if (!Uri.TryCreate(settings.HttpUrl?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return InputBridgeOutputResult.Fail("HTTP 输出失败：请先填写有效的接口地址（http:// 或 https://）");
        }

        // Blank method defaults to POST; others are trimmed and upper-cased, so " post " becomes
        // POST.
        var method = new HttpMethod(string.IsNullOrWhiteSpace(settings.HttpMethod) ? "POST" : settings.HttpMethod.Trim().ToUpperInvariant());
        using var request = new HttpRequestMessage(method, uri);
        // GET and DELETE are sent without a body, so the template only goes out with other
        // methods.
        if (method != HttpMethod.Get && method != HttpMethod.Delete)
        {
            request.Content = new StringContent(preview, Encoding.UTF8);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(
                string.IsNullOrWhiteSpace(settings.HttpContentType) ? "application/json" : settings.HttpContentType.Trim());
            // Adds charset=utf-8 when the configured content type has none.
            request.Content.Headers.ContentType.CharSet ??= "utf-8";
        }

        foreach (var line in (settings.HttpHeaders ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Each line is one header split at its first colon, so "Authorization: Bearer a:b"
            // keeps "Bearer a:b" as the value; trimming drops a trailing \r, and lines with no
            // name before the colon are skipped.
            var separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            request.Headers.TryAddWithoutValidation(line[..separator].Trim(), line[(separator + 1)..].Trim());
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Caller cancellation or the clamped timeout (0 becomes 1 s, 120 becomes 60 s) ends the
        // request.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.HttpTimeoutSeconds, 1, 60)));
        try
        {
            using var response = await HttpClient.SendAsync(request, timeout.Token);
            return response.IsSuccessStatusCode
                ? InputBridgeOutputResult.Ok($"HTTP 已上传：{(int)response.StatusCode} {response.ReasonPhrase}")
                : InputBridgeOutputResult.Fail($"HTTP 接口返回错误：{(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timeout, not the caller, cancelled; caller cancellation
            // propagates.
            return InputBridgeOutputResult.Fail("HTTP 输出失败：接口响应超时");
        }
        catch (HttpRequestException ex)
        {
            return InputBridgeOutputResult.Fail($"HTTP 输出失败：{ex.Message}");
        }
        catch (FormatException ex)
        {
            // Thrown by MediaTypeHeaderValue.Parse for an unparsable content type.
            return InputBridgeOutputResult.Fail($"HTTP 输出失败：内容类型无效（{ex.Message}）");
        }
    }
}
