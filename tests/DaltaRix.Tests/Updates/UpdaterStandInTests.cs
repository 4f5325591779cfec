using System.Diagnostics;

namespace 光泽度Pro.Tests.Updates;

public sealed class UpdaterStandInTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("daltarix-updater-").FullName;

    [Fact]
    public async Task Stand_in_updater_leaves_the_package_files_in_the_target()
    {
        var package = Path.Combine(_folder, "DaltaRix-2.1.2.zip");
        File.WriteAllBytes(package, UpdateServiceTests.Zip(("DaltaRix.dll", "2.1.2"), ("docs/notes.txt", "说明")));
        var target = Directory.CreateDirectory(Path.Combine(_folder, "app")).FullName;
        File.WriteAllText(Path.Combine(target, "DaltaRix.dll"), "2.1.1");
        using var running = Process.Start("dotnet", "--version");

        var updater = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
        foreach (var argument in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "BraviRix.dll"),
            "--app-exe", "dotnet", "--package", package, "--target-dir", target,
            "--wait-process-id", running.Id.ToString(), "--launch-args", "--version",
        })
        {
            updater.ArgumentList.Add(argument);
        }

        using var process = Process.Start(updater)!;
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        Assert.True(process.ExitCode == 0, error);
        Assert.Equal("2.1.2", File.ReadAllText(Path.Combine(target, "DaltaRix.dll")));
        Assert.Equal("说明", File.ReadAllText(Path.Combine(target, "docs", "notes.txt")));
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
