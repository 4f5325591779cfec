/*
 * Turns settings and a measurement context into output: it expands the channel's template into
 * text and key actions, renders them into a preview string, applies blocking rules, dispatches to
 * the channel whose key matches OutputChannel, and records every outcome in the history store. The
 * duplicate rule reads that same history, so each send depends on earlier appends. BuildPreview
 * and SendAsync share one expansion, so the preview matches what is sent.
 */
using 光泽度Pro.Core.InputBridge.Models;
using 光泽度Pro.Core.InputBridge.Output;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace 光泽度Pro.Core.InputBridge.Services;

/// <summary>
/// 智能输入桥：模板展开、输出拦截规则、按设置分发到输出通道并记录历史。
/// </summary>
public sealed class InputBridgeService
{
    /// <summary>
    /// Matches {name} where name is ASCII letters, digits or underscores; JSON braces such as the
    /// opening { followed by a quote in the HTTP body template do not match and stay literal.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"\{([A-Za-z0-9_]+)\}", RegexOptions.Compiled);
    private readonly InputBridgeHistoryStore _historyStore;
    private readonly IForegroundWindowService _foregroundWindowService;
    private readonly Dictionary<string, IInputBridgeOutputChannel> _channels;

    public InputBridgeService()
        : this(new InputBridgeHistoryStore(), new ForegroundWindowService())
    {
    }

    public InputBridgeService(InputBridgeHistoryStore historyStore, IForegroundWindowService foregroundWindowService)
    {
        _historyStore = historyStore;
        _foregroundWindowService = foregroundWindowService;
        // Keys are matched ignoring case, and ToDictionary requires each ChannelKey to be unique.
        _channels = new IInputBridgeOutputChannel[]
        {
            new KeyboardOutputChannel(),
            new ClipboardOutputChannel(),
            new CsvOutputChannel(),
            new ExcelActiveWorkbookOutputChannel(),
            new HttpApiOutputChannel(),
            new TcpOutputChannel()
        }.ToDictionary(item => item.ChannelKey, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 按当前通道的模板展开，{TAB} 显示为制表符，{ENTER} 显示为换行。
    /// </summary>
    public string BuildPreview(InputBridgeSettingsData settings, InputBridgeContext context)
    {
        return RenderPreview(BuildActions(settings, context));
    }

    public async Task<InputBridgeOutputResult> SendAsync(
        InputBridgeSettingsData settings,
        InputBridgeContext context,
        CancellationToken cancellationToken,
        bool allowDuplicate = false)
    {
        var actions = BuildActions(settings, context);
        var preview = RenderPreview(actions);
        // CheckRules returns null when nothing blocks, letting ?? fall through to the channel; an
        // unknown channel name fails without checking rules.
        var result = _channels.TryGetValue(settings.OutputChannel, out var channel)
            ? CheckRules(settings, context, channel.ChannelKey, allowDuplicate)
                ?? await channel.SendAsync(actions, settings, context, preview, cancellationToken)
            : InputBridgeOutputResult.Fail($"不支持的输出方式：{settings.OutputChannel}");

        // Blocked and failed attempts are recorded too; an exception from the channel, such as
        // cancellation, skips this record.
        _historyStore.Append(new InputBridgeOutputRecord
        {
            Time = DateTime.Now,
            Channel = settings.OutputChannel,
            MeasurementId = context.MeasurementId,
            SampleId = context.SampleId,
            Content = preview,
            Success = result.Success,
            Blocked = result.Blocked,
            Message = result.Message
        });
        return result;
    }

    private InputBridgeOutputResult? CheckRules(InputBridgeSettingsData settings, InputBridgeContext context, string channelKey, bool allowDuplicate)
    {
        // Rules run in order: pass-only, duplicate, target window, target process; the first match
        // blocks. Result must equal "OK" ignoring case, so "ok" passes and "NG" or blank is
        // blocked.
        if (settings.OnlyPass && !string.Equals(context.Result, "OK", StringComparison.OrdinalIgnoreCase))
        {
            return InputBridgeOutputResult.Block($"已开启仅输出合格数据，当前结果“{(string.IsNullOrWhiteSpace(context.Result) ? "未判定" : context.Result)}”未输出");
        }

        // Only successful records with the same MeasurementId count, within the 500 kept in
        // history; a blank id or allowDuplicate skips the check.
        if (settings.DuplicateFilterEnabled
            && !allowDuplicate
            && !string.IsNullOrWhiteSpace(context.MeasurementId)
            && _historyStore.Load().Any(item => item.Success && item.MeasurementId == context.MeasurementId))
        {
            return InputBridgeOutputResult.Block($"样品“{context.SampleId}”已输出过，重复过滤已拦截");
        }

        // 目标窗口/进程只约束向前台窗口输入的通道
        if (channelKey is not ("keyboard" or "clipboard")
            || !(settings.TargetWindowEnabled || settings.TargetProcessEnabled))
        {
            return null;
        }

        var foreground = _foregroundWindowService.GetForegroundWindowInfo();
        // A blank target title imposes no limit even when enabled; otherwise the title need only
        // contain it, ignoring case.
        if (settings.TargetWindowEnabled
            && !string.IsNullOrWhiteSpace(settings.TargetWindowTitle)
            && !foreground.Title.Contains(settings.TargetWindowTitle.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return InputBridgeOutputResult.Block($"当前前台窗口不是目标窗口“{settings.TargetWindowTitle}”，已拦截");
        }

        // Both names lose a trailing .exe, so "EXCEL.EXE" and "excel" match.
        if (settings.TargetProcessEnabled
            && !string.IsNullOrWhiteSpace(settings.TargetProcessName)
            && !string.Equals(TrimExe(foreground.ProcessName), TrimExe(settings.TargetProcessName), StringComparison.OrdinalIgnoreCase))
        {
            return InputBridgeOutputResult.Block($"当前前台进程不是目标进程“{settings.TargetProcessName}”，已拦截");
        }

        return null;
    }

    private static IReadOnlyList<InputBridgeOutputAction> BuildActions(InputBridgeSettingsData settings, InputBridgeContext context)
    {
        // HTTP and TCP expand their own templates; every other channel uses OutputTemplate.
        var template = settings.OutputChannel.ToLowerInvariant() switch
        {
            "http-api" => settings.HttpBodyTemplate,
            "tcp" => settings.TcpPayloadTemplate,
            _ => settings.OutputTemplate
        };
        var actions = new List<InputBridgeOutputAction>();
        var text = new StringBuilder();
        var position = 0;
        // Literal text before each token is copied, then the token is resolved; text accumulates
        // until a key token forces it out as its own action.
        foreach (Match match in TokenPattern.Matches(template))
        {
            text.Append(template, position, match.Index - position);
            position = match.Index + match.Length;
            var name = match.Groups[1].Value;
            // TAB, ENTER and SPACE are matched in any case; every other name is a variable.
            InputBridgeSpecialKey? key = name.ToUpperInvariant() switch
            {
                "TAB" => InputBridgeSpecialKey.Tab,
                "ENTER" => InputBridgeSpecialKey.Enter,
                "SPACE" => InputBridgeSpecialKey.Space,
                _ => null
            };
            if (key is null)
            {
                // 未知变量原样保留，便于在预览中发现拼写错误
                text.Append(context.Variables.TryGetValue(name, out var value) ? value : match.Value);
                continue;
            }

            FlushText(actions, text);
            actions.Add(new InputBridgeOutputAction { Kind = InputBridgeOutputActionKind.Key, Key = key.Value });
        }

        // Copies the text after the last token. E.g. "{value}{TAB}" with value 12.3 becomes Text
        // "12.3" then Key Tab, previewed as "12.3\t".
        text.Append(template, position, template.Length - position);
        FlushText(actions, text);
        return actions;
    }

    private static void FlushText(List<InputBridgeOutputAction> actions, StringBuilder text)
    {
        // Skips empty runs, so adjacent keys produce no empty text actions.
        if (text.Length > 0)
        {
            actions.Add(new InputBridgeOutputAction { Kind = InputBridgeOutputActionKind.Text, Text = text.ToString() });
            text.Clear();
        }
    }

    private static string RenderPreview(IEnumerable<InputBridgeOutputAction> actions)
    {
        // Enter renders as CRLF and Space or any other key as a space; the HTTP and TCP channels
        // send this string.
        return string.Concat(actions.Select(action => action.Kind == InputBridgeOutputActionKind.Text
            ? action.Text
            : action.Key switch
            {
                InputBridgeSpecialKey.Tab => "\t",
                InputBridgeSpecialKey.Enter => "\r\n",
                _ => " "
            }));
    }

    private static string TrimExe(string? processName)
    {
        var name = processName?.Trim() ?? "";
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
