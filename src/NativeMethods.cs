using System.Runtime.InteropServices;

namespace 光泽度Pro;

/// <summary>
/// 窗口最小化/最大化/还原/关闭所用的 Win32 消息。
/// </summary>
internal static class NativeMethods
{
    public const int WM_SYSCOMMAND = 0x0112;
    public const int SC_MINIMIZE = 0xF020;
    public const int SC_MAXIMIZE = 0xF030;
    public const int SC_RESTORE = 0xF120;
    public const int SC_CLOSE = 0xF060;

    [DllImport("user32.dll")]
    public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
