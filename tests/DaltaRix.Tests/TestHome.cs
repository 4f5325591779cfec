/*
 * Runs once when the test assembly loads, before any test. It gives the process a fresh
 * per-process HOME with a Documents folder, first clearing any leftover folder with the same
 * process id. At exit it deletes the folder again, ignoring IO errors.
 */
using System.Runtime.CompilerServices;

namespace 光泽度Pro.Tests;

/// <summary>
/// 测试进程的 HOME 指向临时目录：程序的数据文件（MyDocuments\光泽度Pro\Data，Linux 上即 $HOME/Documents/…）
/// 都落在那里，不碰真实用户目录。
/// </summary>
internal static class TestHome
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var home = Path.Combine(Path.GetTempPath(), "daltarix-tests-" + Environment.ProcessId);
        if (Directory.Exists(home))
            Directory.Delete(home, true);
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(home, true); } catch (IOException) { }
        };
    }
}
