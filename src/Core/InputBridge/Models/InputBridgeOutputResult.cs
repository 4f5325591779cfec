/*
 * Reports how one send ended and keeps it as a history entry; the three factory methods set at
 * most one of Success and Blocked, and a result with neither means failure.
 */
using System;

namespace 光泽度Pro.Core.InputBridge.Models;

/// <summary>
/// 一次输出的结果：成功、被规则拦截或失败。
/// </summary>
public sealed class InputBridgeOutputResult
{
    public bool Success { get; init; }
    public bool Blocked { get; init; }
    public string Message { get; init; } = "";

    public static InputBridgeOutputResult Ok(string message) => new() { Success = true, Message = message };

    public static InputBridgeOutputResult Fail(string message) => new() { Message = message };

    public static InputBridgeOutputResult Block(string message) => new() { Blocked = true, Message = message };
}

/// <summary>
/// 输出历史中的一条记录。
/// </summary>
public sealed class InputBridgeOutputRecord
{
    public DateTime Time { get; set; }
    /// <summary>
    /// Holds the OutputChannel setting as entered, not the matched channel key.
    /// </summary>
    public string Channel { get; set; } = "";
    public string MeasurementId { get; set; } = "";
    public string SampleId { get; set; } = "";
    public string Content { get; set; } = "";
    public bool Success { get; set; }
    public bool Blocked { get; set; }
    public string Message { get; set; } = "";

    /// <summary>
    /// Success wins over Blocked, and anything with neither shows as failed.
    /// </summary>
    public string StatusText => Success ? "已发送" : Blocked ? "已拦截" : "失败";
}
