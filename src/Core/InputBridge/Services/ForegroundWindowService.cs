/*
 * Reads the focused window's title and owning process name through Win32 calls, returning empty
 * strings where either cannot be read.
 */
using 光泽度Pro.Core.InputBridge.Models;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace 光泽度Pro.Core.InputBridge.Services;

/// <summary>
/// 读取当前前台窗口信息。
/// </summary>
public interface IForegroundWindowService
{
    ForegroundWindowInfo GetForegroundWindowInfo();
}

/// <summary>
/// 通过 Win32 读取前台窗口的标题和所属进程名。
/// </summary>
public sealed class ForegroundWindowService : IForegroundWindowService
{
    public ForegroundWindowInfo GetForegroundWindowInfo()
    {
        var handle = GetForegroundWindow();
        if (handle == nint.Zero)
        {
            // No focused window yields an empty title and process name.
            return new ForegroundWindowInfo("", "");
        }

        // The extra character leaves room for the terminating null that GetWindowText counts in
        // its maximum.
        var title = new StringBuilder(GetWindowTextLength(handle) + 1);
        GetWindowText(handle, title, title.Capacity);
        // Only the process id output is used; the thread id return value is ignored.
        GetWindowThreadProcessId(handle, out var processId);
        var processName = "";
        try
        {
            // Looking up a process that has already exited throws, leaving the name empty while
            // the title is still returned.
            using var process = Process.GetProcessById((int)processId);
            processName = process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // 进程已退出
        }

        return new ForegroundWindowInfo(title.ToString(), processName);
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(nint handle);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint handle, out uint processId);
}
