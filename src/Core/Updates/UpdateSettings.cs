using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace 光泽度Pro.Core.Updates;

public sealed class UpdateSettings
{
    private const string DefaultLanBaseUrl = "http://192.168.3.3:8888/MyGloss";
    private const string DefaultWanBaseUrl = "https://updates.example/ota";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public UpdateMode Mode { get; set; }

    public string Channel { get; set; } = "stable";

    public string LanBaseUrl { get; set; } = DefaultLanBaseUrl;

    public string WanBaseUrl { get; set; } = DefaultWanBaseUrl;

    public bool CheckOnStartup { get; set; } = true;

    public int AutoCheckIntervalHours { get; set; } = 24;

    // %ProgramData%（Windows 上即公共应用数据目录）；未设置时取系统的公共应用数据目录
    internal static string ProgramDataDirectory =>
        Environment.GetEnvironmentVariable("ProgramData") is { Length: > 0 } programData
            ? programData
            : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public static string DefaultFilePath => Path.Combine(
        ProgramDataDirectory,
        "DaltaRix",
        "update-settings.json");

    public static UpdateSettings Load(string? filePath = null)
    {
        var path = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
        if (!File.Exists(path))
        {
            return new UpdateSettings();
        }

        try
        {
            var json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<UpdateSettings>(json, JsonOptions);
            return Normalize(settings ?? new UpdateSettings());
        }
        catch
        {
            return new UpdateSettings();
        }
    }

    public void Save(string? filePath = null)
    {
        var path = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var normalized = Normalize(this);
        var json = JsonSerializer.Serialize(normalized, JsonOptions);
        File.WriteAllText(path, json);
    }

    private static UpdateSettings Normalize(UpdateSettings settings)
    {
        settings.Channel = string.IsNullOrWhiteSpace(settings.Channel) ? "stable" : settings.Channel.Trim();
        settings.LanBaseUrl = string.IsNullOrWhiteSpace(settings.LanBaseUrl) ? DefaultLanBaseUrl : settings.LanBaseUrl.Trim().TrimEnd('/');
        settings.WanBaseUrl = string.IsNullOrWhiteSpace(settings.WanBaseUrl) ? DefaultWanBaseUrl : settings.WanBaseUrl.Trim().TrimEnd('/');
        if (settings.AutoCheckIntervalHours <= 0)
        {
            settings.AutoCheckIntervalHours = 24;
        }

        return settings;
    }
}
