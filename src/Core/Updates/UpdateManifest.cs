namespace 光泽度Pro.Core.Updates;

// 更新源上的 update.json
public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; }

    public string AppId { get; set; } = "";

    public string Channel { get; set; } = "";

    public string Version { get; set; } = "";

    public string? MinSupportedVersion { get; set; }

    public bool Force { get; set; }

    public List<string> Notes { get; set; } = new();

    public UpdatePackage Package { get; set; } = new();
}

// 更新包：Url 可为绝对地址或相对 update.json 的地址，按 Size 与 Sha256 校验
public sealed class UpdatePackage
{
    public string Url { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public long Size { get; set; }

    public string FileName { get; set; } = "";
}
