using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace 光泽度Pro.Core.Updates;

public sealed class UpdateService : IDisposable
{
    private const string AppId = "DaltaRix";
    private readonly HttpClient _httpClient;
    private readonly UpdateVerifier _verifier;
    private readonly bool _ownsHttpClient;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public UpdateService()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(15) }, ownsHttpClient: true)
    {
    }

    public UpdateService(HttpClient httpClient, bool ownsHttpClient = false)
    {
        _httpClient = httpClient;
        _ownsHttpClient = ownsHttpClient;
        _verifier = new UpdateVerifier();
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(
        string currentVersion,
        UpdateSettings? settings = null,
        CancellationToken cancellationToken = default)
    {
        settings ??= UpdateSettings.Load();
        if (settings.Mode == UpdateMode.Disabled)
        {
            return UpdateCheckResult.NoUpdate(currentVersion, "Update checking is disabled.");
        }

        var errors = new List<string>();
        foreach (var (sourceKind, manifestUri) in BuildManifestUris(settings))
        {
            try
            {
                var result = await CheckSourceAsync(currentVersion, settings.Channel, sourceKind, manifestUri, cancellationToken);
                if (result.IsUpdateAvailable || result.IsSuccess)
                {
                    return result;
                }

                errors.Add(result.Message);
            }
            catch (Exception ex) when (
                ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
            {
                errors.Add($"{sourceKind}: {ex.Message}");
            }
        }

        var message = errors.Count == 0
            ? "No usable update source is configured."
            : string.Join(Environment.NewLine, errors);
        return UpdateCheckResult.Error(currentVersion, message);
    }

    public async Task<UpdateDownloadResult> DownloadPackageAsync(
        UpdateCheckResult checkResult,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!checkResult.IsUpdateAvailable || checkResult.Manifest is null || checkResult.PackageUri is null)
        {
            return UpdateDownloadResult.Error(checkResult, "No update package is available.");
        }

        var package = checkResult.Manifest.Package;
        if (string.IsNullOrWhiteSpace(package.Sha256))
        {
            return UpdateDownloadResult.Error(checkResult, "Update package SHA256 is missing.");
        }

        var downloadDirectory = Path.Combine(
            UpdateSettings.ProgramDataDirectory,
            AppId,
            "updates",
            SanitizePathSegment(checkResult.Manifest.Version));
        Directory.CreateDirectory(downloadDirectory);

        var fileName = SanitizePathSegment(Path.GetFileName(string.IsNullOrWhiteSpace(package.FileName)
            ? checkResult.PackageUri.LocalPath
            : package.FileName));
        var packagePath = Path.GetFullPath(Path.Combine(downloadDirectory, fileName));
        if (!string.Equals(
                Path.GetDirectoryName(packagePath),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(downloadDirectory)),
                StringComparison.OrdinalIgnoreCase))
        {
            return UpdateDownloadResult.Error(checkResult, "Update package file name is invalid.");
        }

        await DownloadFileAsync(checkResult.PackageUri, packagePath, progress, cancellationToken);

        var fileInfo = new FileInfo(packagePath);
        if (package.Size > 0 && fileInfo.Length != package.Size)
        {
            return UpdateDownloadResult.Error(
                checkResult,
                "Update package size check failed.");
        }

        var verified = await _verifier.VerifySha256Async(packagePath, package.Sha256, cancellationToken);
        if (!verified)
        {
            return UpdateDownloadResult.Error(
                checkResult,
                "Update package verification failed.");
        }

        return UpdateDownloadResult.Success(checkResult, packagePath);
    }

    public bool StartUpdaterAndExit(
        UpdateDownloadResult downloadResult,
        string appExecutablePath,
        string targetDirectory,
        string launchArguments = "")
    {
        if (!downloadResult.IsSuccess || string.IsNullOrWhiteSpace(downloadResult.PackagePath))
        {
            return false;
        }

        var updaterRunnerPath = PrepareUpdaterRunner();

        var startInfo = new ProcessStartInfo
        {
            FileName = updaterRunnerPath,
            WorkingDirectory = Path.GetDirectoryName(updaterRunnerPath) ?? AppContext.BaseDirectory,
            UseShellExecute = RequiresElevation(targetDirectory)
        };

        if (startInfo.UseShellExecute)
        {
            startInfo.Verb = "runas";
        }

        startInfo.ArgumentList.Add("--app-exe");
        startInfo.ArgumentList.Add(appExecutablePath);
        startInfo.ArgumentList.Add("--package");
        startInfo.ArgumentList.Add(downloadResult.PackagePath);
        startInfo.ArgumentList.Add("--target-dir");
        startInfo.ArgumentList.Add(targetDirectory);
        startInfo.ArgumentList.Add("--wait-process-id");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());

        if (!string.IsNullOrWhiteSpace(launchArguments))
        {
            startInfo.ArgumentList.Add("--launch-args");
            startInfo.ArgumentList.Add(launchArguments);
        }

        Process.Start(startInfo);
        return true;
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    private async Task<UpdateCheckResult> CheckSourceAsync(
        string currentVersion,
        string expectedChannel,
        UpdateSourceKind sourceKind,
        Uri manifestUri,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(manifestUri, cancellationToken);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
        ValidateManifest(manifest, expectedChannel);

        var packageUri = BuildPackageUri(manifestUri, manifest.Package.Url);
        var minSupportedConflict = !string.IsNullOrWhiteSpace(manifest.MinSupportedVersion)
            && VersionComparer.Compare(currentVersion, manifest.MinSupportedVersion) < 0;
        if (!minSupportedConflict && !VersionComparer.IsNewer(manifest.Version, currentVersion))
        {
            return UpdateCheckResult.NoUpdate(currentVersion, "Already on the latest version.");
        }

        return UpdateCheckResult.UpdateAvailable(
            currentVersion,
            manifest,
            sourceKind,
            manifestUri,
            packageUri,
            minSupportedConflict);
    }

    private static void ValidateManifest(UpdateManifest? manifest, string expectedChannel)
    {
        if (manifest is null)
        {
            throw new InvalidOperationException("Update manifest is empty.");
        }

        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidOperationException($"Unsupported update manifest schema: {manifest.SchemaVersion}.");
        }

        if (!string.Equals(manifest.AppId, AppId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Unexpected app id: {manifest.AppId}.");
        }

        if (!string.Equals(manifest.Channel, expectedChannel, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Unexpected update channel: {manifest.Channel}.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            throw new InvalidOperationException("Update version is missing.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Package.Url))
        {
            throw new InvalidOperationException("Update package URL is missing.");
        }
    }

    private static IEnumerable<(UpdateSourceKind SourceKind, Uri ManifestUri)> BuildManifestUris(UpdateSettings settings)
    {
        if (settings.Mode is UpdateMode.Auto or UpdateMode.LanOnly
            && TryBuildManifestUri(settings.LanBaseUrl, settings.Channel, UpdateSourceKind.Lan, out var lanUri))
        {
            yield return (UpdateSourceKind.Lan, lanUri);
        }

        if (settings.Mode is UpdateMode.Auto or UpdateMode.WanOnly
            && TryBuildManifestUri(settings.WanBaseUrl, settings.Channel, UpdateSourceKind.Wan, out var wanUri))
        {
            yield return (UpdateSourceKind.Wan, wanUri);
        }
    }

    private static bool TryBuildManifestUri(
        string? baseUrl,
        string channel,
        UpdateSourceKind sourceKind,
        out Uri? manifestUri)
    {
        manifestUri = null;
        if (string.IsNullOrWhiteSpace(baseUrl) || baseUrl.Contains('<', StringComparison.Ordinal))
        {
            return false;
        }

        if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/update.json", UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (sourceKind == UpdateSourceKind.Wan && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        manifestUri = uri;
        return true;
    }

    private static Uri BuildPackageUri(Uri manifestUri, string packageUrl)
    {
        if (Uri.TryCreate(packageUrl, UriKind.Absolute, out var absoluteUri))
        {
            return absoluteUri;
        }

        return new Uri(manifestUri, packageUrl);
    }

    private async Task DownloadFileAsync(
        Uri uri,
        string targetPath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var temporaryPath = targetPath + ".download";
        if (File.Exists(temporaryPath))
        {
            File.Delete(temporaryPath);
        }

        using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = File.Create(temporaryPath);

        var buffer = new byte[81920];
        long totalRead = 0;
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            totalRead += read;
            if (total.GetValueOrDefault() > 0)
            {
                progress?.Report((double)totalRead / total!.Value);
            }
        }

        output.Close();
        File.Move(temporaryPath, targetPath, overwrite: true);
        progress?.Report(1.0);
    }

    private static string PrepareUpdaterRunner()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var bundledUpdaterPath = Path.Combine(baseDirectory, "BraviRix.exe");
        if (!File.Exists(bundledUpdaterPath))
        {
            throw new FileNotFoundException("BraviRix.exe was not found in the application directory.", bundledUpdaterPath);
        }

        var runnerDirectory = Path.Combine(
            UpdateSettings.ProgramDataDirectory,
            AppId,
            "updater-runner",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runnerDirectory);

        foreach (var sourcePath in Directory.EnumerateFiles(baseDirectory, "BraviRix.*"))
        {
            var destinationPath = Path.Combine(runnerDirectory, Path.GetFileName(sourcePath));
            File.Copy(sourcePath, destinationPath, overwrite: true);
        }

        return Path.Combine(runnerDirectory, "BraviRix.exe");
    }

    private static bool RequiresElevation(string targetDirectory)
    {
        try
        {
            Directory.CreateDirectory(targetDirectory);
            var probePath = Path.Combine(targetDirectory, $".ota-write-probe-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probePath, string.Empty);
            File.Delete(probePath);
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch (IOException)
        {
            return true;
        }
    }

    private static string SanitizePathSegment(string value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            normalized = normalized.Replace(invalid, '_');
        }

        if (normalized is "." or "..")
        {
            normalized = normalized.Replace('.', '_');
        }

        return normalized;
    }
}
