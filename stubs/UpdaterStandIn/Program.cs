// 更新程序替身（stand-in）：代替 UpdateService.StartUpdaterAndExit 启动的 BraviRix.exe。
// 参数：--app-exe <程序> --package <更新包 zip> --target-dir <安装目录> --wait-process-id <进程号> [--launch-args <启动参数>]
// 等待该进程退出，把更新包解压到安装目录（覆盖同名文件），再启动程序。
using System.Diagnostics;
using System.IO.Compression;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}

if (!options.TryGetValue("--app-exe", out var appExe)
    || !options.TryGetValue("--package", out var package)
    || !options.TryGetValue("--target-dir", out var targetDir)
    || !options.TryGetValue("--wait-process-id", out var waitProcessId)
    || !int.TryParse(waitProcessId, out var processId))
{
    Console.Error.WriteLine("用法：BraviRix --app-exe <程序> --package <zip> --target-dir <目录> --wait-process-id <进程号> [--launch-args <参数>]");
    return 2;
}

try
{
    using var process = Process.GetProcessById(processId);
    process.WaitForExit();
}
catch (ArgumentException)
{
    // 进程已退出
}

ZipFile.ExtractToDirectory(package, targetDir, overwriteFiles: true);

Process.Start(new ProcessStartInfo(appExe)
{
    Arguments = options.GetValueOrDefault("--launch-args", ""),
    WorkingDirectory = targetDir,
    UseShellExecute = false
});
return 0;
