/*
 * Runs UpdateService against an HttpListener on a free loopback port that answers from the _files
 * map filled by Publish. The constructor redirects ProgramData and writes the settings file before
 * any test builds a service, so UpdateSettings.Load finds the listener's URL. Each test publishes
 * a manifest and package and then checks through CheckOnStartupAsync; the download tests pass that
 * check result on to DownloadPackageAsync. Dispose closes the listener, which ends ServeAsync,
 * then restores ProgramData and deletes the folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using 光泽度Pro.Core.Updates;

namespace 光泽度Pro.Tests.Updates;

// 通过 UpdateService 访问 127.0.0.1 上的更新源（update.json 与 zip）；%ProgramData% 指向临时目录，
// 设置文件与下载的更新包都落在那里
public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can restore the variable for later code in the same process.
    /// </summary>
    private readonly string? _previousProgramData = Environment.GetEnvironmentVariable("ProgramData");
    private readonly string _programData = Directory.CreateTempSubdirectory("daltarix-update-").FullName;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Request path to response body; Publish fills it and ServeAsync reads it.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();

    public UpdateServiceTests()
    {
        // Set before the settings file is written and before any UpdateService or
        // UpdateSettings.Load call looks it up.
        Environment.SetEnvironmentVariable("ProgramData", _programData);

        // Binding to port 0 lets the OS pick a free port, which is released so HttpListener can
        // take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var baseUrl = $"http://127.0.0.1:{port}/MyGloss";
        _listener.Prefixes.Add(baseUrl + "/");
        _listener.Start();
        // The serve loop runs in the background until the listener closes.
        _ = ServeAsync();

        Directory.CreateDirectory(Path.Combine(_programData, "DaltaRix"));
        // The $$ raw string keeps single braces as JSON and interpolates with double braces.
        File.WriteAllText(
            Path.Combine(_programData, "DaltaRix", "update-settings.json"),
            $$"""{ "mode": "Auto", "lanBaseUrl": "{{baseUrl}}", "wanBaseUrl": "https://127.0.0.1:{{port}}/ota" }""");
    }

    /// <summary>
    /// Builds a zip in memory from name/text pairs.
    /// </summary>
    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                // ZipArchive in Create mode allows one open entry at a time, so each writer is
                // disposed before the next entry.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        // The archive is disposed before ToArray so its central directory is already written.
        return stream.ToArray();
    }

    [Fact]
    public async Task Newer_version_is_offered_and_the_same_version_is_not()
    {
        Publish("DaltaRix", "2.1.2", Zip(("DaltaRix.dll", "2.1.2")));
        using var service = new UpdateService();

        var newer = await CheckOnStartupAsync(service, "2.1.1");
        Assert.True(newer.IsUpdateAvailable);
        Assert.Equal(UpdateSourceKind.Lan, newer.SourceKind);
        Assert.Equal("2.1.2", newer.Manifest!.Version);

        var same = await CheckOnStartupAsync(service, "2.1.2");
        // Same version: the check succeeds but offers nothing.
        Assert.True(same.IsSuccess);
        Assert.False(same.IsUpdateAvailable);
    }

    [Fact]
    public async Task Package_downloads_into_program_data_and_verifies()
    {
        var package = Zip(("DaltaRix.dll", "2.1.2"));
        Publish("DaltaRix", "2.1.2", package);
        using var service = new UpdateService();

        var download = await service.DownloadPackageAsync(await CheckOnStartupAsync(service, "2.1.1"));

        Assert.True(download.IsSuccess, download.Message);
        // Packages land under updates/<version>/<appId>-<version>.zip in the redirected
        // ProgramData.
        Assert.Equal(Path.Combine(_programData, "DaltaRix", "updates", "2.1.2", "DaltaRix-2.1.2.zip"), download.PackagePath);
        Assert.Equal(package, File.ReadAllBytes(download.PackagePath));
    }

    [Fact]
    public async Task Package_whose_sha256_differs_from_the_manifest_is_refused()
    {
        // The manifest hash comes from a different zip than the one served, while size still
        // matches the served package.
        Publish("DaltaRix", "2.1.2", Zip(("DaltaRix.dll", "2.1.2")), sha256Of: Zip(("DaltaRix.dll", "other")));
        using var service = new UpdateService();

        var download = await service.DownloadPackageAsync(await CheckOnStartupAsync(service, "2.1.1"));

        Assert.False(download.IsSuccess);
        Assert.Equal("Update package verification failed.", download.Message);
    }

    [Fact]
    public async Task Manifest_for_another_app_is_refused()
    {
        Publish("OtherApp", "9.0.0", Zip(("OtherApp.dll", "9.0.0")));
        using var service = new UpdateService();

        var result = await CheckOnStartupAsync(service, "2.1.1");

        Assert.False(result.IsSuccess);
        Assert.False(result.IsUpdateAvailable);
        // The check fails as soon as the manifest's appId is not DaltaRix, even though its version
        // is newer.
        Assert.Contains("Unexpected app id: OtherApp", result.Message);
    }

    // 与 MainWindow 启动两秒后的局域网检查相同：读设置文件，只查局域网
    private static Task<UpdateCheckResult> CheckOnStartupAsync(UpdateService service, string currentVersion)
    {
        var settings = UpdateSettings.Load();
        // Guards that the settings really came from the file written in the constructor.
        Assert.StartsWith("http://127.0.0.1:", settings.LanBaseUrl);
        settings.Mode = UpdateMode.LanOnly;
        // LanOnly with an empty WAN URL keeps the check on the loopback listener.
        settings.WanBaseUrl = string.Empty;
        return service.CheckForUpdatesAsync(currentVersion, settings);
    }

    private void Publish(string appId, string version, byte[] package, byte[]? sha256Of = null)
    {
        var fileName = $"{appId}-{version}.zip";
        // Keys are absolute paths under the listener's /MyGloss/ prefix; the manifest gives only
        // the file name, which the service resolves against the LAN base URL.
        _files["/MyGloss/" + fileName] = package;
        // Default serializer options keep the anonymous property names as written, producing the
        // manifest's camelCase keys.
        _files["/MyGloss/update.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            appId,
            channel = "stable",
            version,
            minSupportedVersion = "",
            force = false,
            notes = new[] { "修复若干问题" },
            package = new
            {
                url = fileName,
                sha256 = Convert.ToHexString(SHA256.HashData(sha256Of ?? package)).ToLowerInvariant(),
                size = package.Length,
                fileName = "",
            },
        });
    }

    /// <summary>
    /// Answers one request at a time until the listener closes; Close makes GetContextAsync throw,
    /// and the catch below ends the loop.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            // Any path not published gets a 404.
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            // Closing the response sends it and frees the connection.
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Closing the listener first stops ServeAsync before the environment and folder are
        // undone.
        _listener.Close();
        Environment.SetEnvironmentVariable("ProgramData", _previousProgramData);
        Directory.Delete(_programData, recursive: true);
    }
}
