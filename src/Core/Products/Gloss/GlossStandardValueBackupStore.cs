/*
 * Keeps one factory standard-value record per device in a JSON file under the user's Documents
 * folder, so the first value seen for a device can be restored later. Ensure records a device only
 * the first time it appears, and Get looks a record up. Both reload the file on every call and key
 * records by BuildDeviceKey, compared case-insensitively.
 */
using System.IO;
using System.Text.Json;

namespace 光泽度Pro.Core.Products.Gloss;

/// <summary>
/// 光泽度出厂标准值备份记录，用于恢复出厂值功能。
/// </summary>
public sealed record GlossStandardValueBackup(
    string DeviceKey,
    string SerialNumber,
    string Model,
    double FactoryValue,
    DateTime SavedAt);

/// <summary>
/// 光泽度出厂标准值备份存储，以 JSON 文件形式持久化到本地。
/// </summary>
public sealed class GlossStandardValueBackupStore
{
    private readonly string _filePath;
    /// <summary>
    /// Set by every Load and read by Ensure right after loading, so it reflects only the most
    /// recent read.
    /// </summary>
    private bool _lastLoadFailed;

    public GlossStandardValueBackupStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "光泽度Pro",
            "Backups");
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "gloss-standard-values.json");
    }

    /// <summary>
    /// 根据设备标识查询已备份的出厂标准值记录。
    /// </summary>
    public GlossStandardValueBackup? Get(string deviceKey)
    {
        var backups = Load();
        return backups.TryGetValue(deviceKey, out var backup) ? backup : null;
    }

    /// <summary>
    /// 确保出厂标准值已备份，不存在时自动创建。
    /// </summary>
    public GlossStandardValueBackup Ensure(GlossStandardValueInfo info)
    {
        var deviceKey = BuildDeviceKey(info);
        var backups = Load();
        // An existing record is returned unchanged, so later standard-value writes never replace
        // the stored factory value.
        if (backups.TryGetValue(deviceKey, out var existing))
        {
            return existing;
        }

        var backup = new GlossStandardValueBackup(
            deviceKey,
            info.SerialNumber,
            info.Model,
            info.StandardValue,
            DateTime.Now);
        backups[deviceKey] = backup;
        // After a failed load the dictionary holds only this new entry. Saving it would overwrite
        // the unreadable file, so the record is returned without being stored.
        if (!_lastLoadFailed)
        {
            Save(backups);
        }

        return backup;
    }

    public static string BuildDeviceKey(GlossStandardValueInfo info)
    {
        var serial = NormalizeKeyPart(info.SerialNumber);
        var model = NormalizeKeyPart(info.Model);
        if (string.IsNullOrWhiteSpace(serial))
        {
            serial = "unknown";
        }

        if (string.IsNullOrWhiteSpace(model))
        {
            model = "gloss";
        }

        // Example: model " gx 60 " with an empty serial gives "GX60:unknown".
        return $"{model}:{serial}";
    }

    private Dictionary<string, GlossStandardValueBackup> Load()
    {
        _lastLoadFailed = false;
        try
        {
            if (!File.Exists(_filePath))
            {
                return new Dictionary<string, GlossStandardValueBackup>(StringComparer.OrdinalIgnoreCase);
            }

            var json = File.ReadAllText(_filePath);
            // The deserialised dictionary uses the default case-sensitive comparer, so it is
            // copied into a case-insensitive one.
            var backups = JsonSerializer.Deserialize<Dictionary<string, GlossStandardValueBackup>>(json);
            return backups is null
                ? new Dictionary<string, GlossStandardValueBackup>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, GlossStandardValueBackup>(backups, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            _lastLoadFailed = true;
            return new Dictionary<string, GlossStandardValueBackup>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Save(Dictionary<string, GlossStandardValueBackup> backups)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(backups, options);
        File.WriteAllText(_filePath, json);
    }

    private static string NormalizeKeyPart(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim().Replace(" ", "", StringComparison.OrdinalIgnoreCase).ToUpperInvariant();
    }
}
