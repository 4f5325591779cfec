/*
 * Appends one timestamped row holding the preview text to a CSV file, creating the folder and a
 * header row when the file does not yet exist. SendAsync resolves the path, writes synchronously
 * and returns an already completed task; actions, context and the token are not read. Every row
 * passes through WriteCsvRow, which escapes each field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace 光泽度Pro.Core.InputBridge.Output;

/// <summary>
/// 常规 CSV 输出通道
/// </summary>
public sealed class CsvOutputChannel : IInputBridgeOutputChannel
{
    public string ChannelKey => "csv";

    public Task<Models.InputBridgeOutputResult> SendAsync(IReadOnlyList<Models.InputBridgeOutputAction> actions, Models.InputBridgeSettingsData settings, Models.InputBridgeContext context, string preview, CancellationToken cancellationToken)
    {
        try
        {
            var filePath = ResolveFilePath(settings.CsvFilePath);
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Existence is checked before the writer opens the file, because opening in append
            // mode creates it and would hide that a header is needed.
            var isNewFile = !File.Exists(filePath);
            // The byte-order mark is emitted only when the stream starts at position zero, so
            // appended rows do not repeat it.
            using var writer = new StreamWriter(filePath, true, new UTF8Encoding(true));

            if (isNewFile)
            {
                WriteCsvRow(writer, "时间", "输出内容");
            }

            WriteCsvRow(writer, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), preview);

            return Task.FromResult(Models.InputBridgeOutputResult.Ok($"CSV 已写入：{filePath}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only I/O, permission and argument errors become a failed result; other exceptions
            // propagate to the caller.
            return Task.FromResult(Models.InputBridgeOutputResult.Fail($"CSV 输出失败：{ex.Message}"));
        }
    }

    private static string ResolveFilePath(string? configuredPath)
    {
        // A blank or whitespace setting falls back to the default file under the user's Documents
        // folder.
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return configuredPath;
        }

        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var folder = Path.Combine(baseDir, "光泽度Pro", "Data");
        return Path.Combine(folder, "input_bridge_output.csv");
    }

    private static void WriteCsvRow(TextWriter writer, params string[] fields)
    {
        var escaped = fields.Select(EscapeCsvField).ToArray();
        writer.WriteLine(string.Join(",", escaped));
    }

    private static string EscapeCsvField(string value)
    {
        var text = value ?? string.Empty;
        // Quoting is decided on the raw text, then inner quotes are doubled; for example a"b,c
        // becomes "a""b,c".
        var needsQuote = text.Contains(',') || text.Contains('"') || text.Contains('\r') || text.Contains('\n');

        if (text.Contains('"'))
        {
            text = text.Replace("\"", "\"\"");
        }

        return needsQuote ? $"\"{text}\"" : text;
    }
}
