/*
 * Keeps the output history as one JSON array file, newest first and capped at 500 entries; every
 * append reads the whole file, prepends the record and rewrites it.
 */
using 光泽度Pro.Core.InputBridge.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace 光泽度Pro.Core.InputBridge.Services;

/// <summary>
/// 智能输入桥输出历史，以 JSON 文件保存在本地，最新的在前。
/// </summary>
public sealed class InputBridgeHistoryStore
{
    private const int MaxRecords = 500;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;

    /// <summary>
    /// Defaults to input_bridge_history.json under the user's Documents folder in 光泽度Pro\Data.
    /// </summary>
    public InputBridgeHistoryStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "光泽度Pro",
            "Data",
            "input_bridge_history.json"))
    {
    }

    public InputBridgeHistoryStore(string filePath)
    {
        _filePath = filePath;
    }

    public IReadOnlyList<InputBridgeOutputRecord> Load()
    {
        // An unreadable file loads as an empty history.
        return ReadRecords() ?? Array.Empty<InputBridgeOutputRecord>();
    }

    public void Append(InputBridgeOutputRecord record)
    {
        var existing = ReadRecords();
        // Null means the file exists but could not be read or parsed.
        if (existing is null)
        {
            // 读不出的历史文件不覆盖
            return;
        }

        // With 500 records stored, adding one drops the oldest so the count stays at 500.
        var records = existing.Prepend(record).Take(MaxRecords).ToList();
        try
        {
            // Creates the folder on first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(records, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 历史写入失败不影响本次输出结果
        }
    }

    /// <summary>
    /// 读取历史文件；文件读不出时返回 null。
    /// </summary>
    private IReadOnlyList<InputBridgeOutputRecord>? ReadRecords()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                // A missing file counts as empty history, so the first append can create it.
                return Array.Empty<InputBridgeOutputRecord>();
            }

            // A file holding JSON null also reads as empty.
            return JsonSerializer.Deserialize<List<InputBridgeOutputRecord>>(File.ReadAllText(_filePath))
                ?? new List<InputBridgeOutputRecord>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
