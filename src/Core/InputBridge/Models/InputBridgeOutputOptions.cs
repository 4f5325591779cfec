/*
 * Holds the output settings shared by live settings and saved profiles: which channel to use, the
 * templates it expands, the rules that can block output, and per-channel connection values.
 */
namespace 光泽度Pro.Core.InputBridge.Models;

/// <summary>
/// 输出设置与配置档案共有的输出选项（模板、通道、拦截规则和各通道参数）。
/// </summary>
public abstract class InputBridgeOutputOptions
{
    /// <summary>
    /// Used by every channel other than http-api and tcp, which expand their own templates below.
    /// </summary>
    public string OutputTemplate { get; set; } = "{value}{TAB}";
    /// <summary>
    /// Looked up case-insensitively against each channel's ChannelKey.
    /// </summary>
    public string OutputChannel { get; set; } = "keyboard";
    public int DecimalPlaces { get; set; } = 1;
    public bool IncludeUnit { get; set; }
    /// <summary>
    /// Window and process targets only constrain the keyboard and clipboard channels.
    /// </summary>
    public bool TargetWindowEnabled { get; set; }
    public string TargetWindowTitle { get; set; } = "";
    public bool TargetProcessEnabled { get; set; }
    public string TargetProcessName { get; set; } = "";
    public bool OnlyPass { get; set; }
    public bool DuplicateFilterEnabled { get; set; } = true;
    public int OutputCountdownSeconds { get; set; }
    public string? CsvFilePath { get; set; }
    public string HttpUrl { get; set; } = "";
    public string HttpMethod { get; set; } = "POST";
    public string HttpHeaders { get; set; } = "";
    public string HttpBodyTemplate { get; set; } = "{\"sample_id\":\"{sample_id}\",\"value\":\"{value}\",\"unit\":\"{unit}\",\"result\":\"{result}\",\"time\":\"{datetime}\",\"sn\":\"{sn}\"}";
    public string HttpContentType { get; set; } = "application/json";
    /// <summary>
    /// Timeouts are clamped by the channels to 1–60 seconds.
    /// </summary>
    public int HttpTimeoutSeconds { get; set; } = 10;
    public string TcpHost { get; set; } = "127.0.0.1";
    public int TcpPort { get; set; } = 9100;
    public string TcpPayloadTemplate { get; set; } = "{sample_id},{value},{unit},{result}";
    public int TcpTimeoutSeconds { get; set; } = 5;
    public bool TcpAppendNewLine { get; set; } = true;
}
