namespace 光泽度Pro.Core.InputBridge.Models;

/// <summary>
/// 当前前台窗口的标题和进程名。
/// </summary>
public sealed record ForegroundWindowInfo(string Title, string ProcessName);
