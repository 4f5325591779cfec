/*
 * Carries one measurement's fields and a case-insensitive variable map that templates draw on,
 * plus a helper that formats numbers for output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace 光泽度Pro.Core.InputBridge.Models;

/// <summary>
/// 一次输出所用的测量数据与模板变量。
/// </summary>
public sealed class InputBridgeContext
{
    public string ProjectId { get; set; } = "";
    public string MeasurementId { get; set; } = "";
    public string SampleId { get; set; } = "";
    public string DeviceModel { get; set; } = "";
    public string DeviceSerialNumber { get; set; } = "";
    public string TargetValue { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Status { get; set; } = "";
    public string Result { get; set; } = "";
    public string Raw { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>
    /// 模板变量，模板中写作 {name}。
    /// </summary>
    public Dictionary<string, string> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Clamps decimals to 0–6 and uses the invariant culture, so the separator is always a dot:
    /// (12.34, 1) gives "12.3", and decimals of 9 act as 6.
    /// </summary>
    public static string FormatNumber(double value, int decimals)
    {
        return value.ToString("F" + Math.Clamp(decimals, 0, 6), CultureInfo.InvariantCulture);
    }
}
