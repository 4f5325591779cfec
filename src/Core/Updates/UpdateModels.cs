/*
 * Immutable result types for the update flow. A check yields an UpdateCheckResult in one of three
 * states: error, no update, or update available. A download yields an UpdateDownloadResult that
 * carries the check it came from and the local package path. The static factories set the flags as
 * consistent groups; for example, UpdateAvailable sets both IsSuccess and IsUpdateAvailable.
 */
namespace 光泽度Pro.Core.Updates;

public sealed class UpdateCheckResult
{
    public string CurrentVersion { get; init; } = "";
    public string Message { get; init; } = "";
    public bool IsSuccess { get; init; }
    public bool IsUpdateAvailable { get; init; }
    public bool IsCurrentVersionUnsupported { get; init; }
    public UpdateSourceKind? SourceKind { get; init; }
    public Uri? ManifestUri { get; init; }
    public Uri? PackageUri { get; init; }
    public UpdateManifest? Manifest { get; init; }

    public static UpdateCheckResult NoUpdate(string currentVersion, string message)
        => new() { CurrentVersion = currentVersion, Message = message, IsSuccess = true };

    /// <summary>
    /// The message is built from the manifest, so a manifest Version of 2.1.0 gives "Found version
    /// 2.1.0.". isCurrentVersionUnsupported is stored as passed.
    /// </summary>
    public static UpdateCheckResult UpdateAvailable(
        string currentVersion,
        UpdateManifest manifest,
        UpdateSourceKind sourceKind,
        Uri manifestUri,
        Uri packageUri,
        bool isCurrentVersionUnsupported)
        => new()
        {
            CurrentVersion = currentVersion,
            Message = $"Found version {manifest.Version}.",
            IsSuccess = true,
            IsUpdateAvailable = true,
            IsCurrentVersionUnsupported = isCurrentVersionUnsupported,
            SourceKind = sourceKind,
            ManifestUri = manifestUri,
            PackageUri = packageUri,
            Manifest = manifest,
        };

    public static UpdateCheckResult Error(string currentVersion, string message)
        => new() { CurrentVersion = currentVersion, Message = message };
}

public sealed class UpdateDownloadResult
{
    public string Message { get; init; } = "";
    public bool IsSuccess { get; init; }
    public UpdateCheckResult? CheckResult { get; init; }
    public string PackagePath { get; init; } = "";

    public static UpdateDownloadResult Success(UpdateCheckResult checkResult, string packagePath)
        => new()
        {
            Message = "Package downloaded and verified.",
            IsSuccess = true,
            CheckResult = checkResult,
            PackagePath = packagePath,
        };

    /// <summary>
    /// checkResult may be null when the failure happens before any check result exists. PackagePath
    /// stays empty.
    /// </summary>
    public static UpdateDownloadResult Error(UpdateCheckResult? checkResult, string message)
        => new()
        {
            Message = message,
            CheckResult = checkResult,
        };
}
