/*
 * Copies the rendered preview to the clipboard on the UI thread, then simulates Ctrl+V through the
 * keyboard channel's helper.
 */
using 光泽度Pro.Core.InputBridge.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace 光泽度Pro.Core.InputBridge.Output;

/// <summary>
/// 把整行内容（TAB 分列、ENTER 换行）放入剪贴板并粘贴到前台窗口，适合 Excel/表格。
/// </summary>
public sealed class ClipboardOutputChannel : IInputBridgeOutputChannel
{
    /// <summary>
    /// 渠道唯一标识。
    /// </summary>
    public string ChannelKey => "clipboard";

    /// <summary>
    /// 复制预览内容并向前台窗口发送 Ctrl+V。
    /// </summary>
    public Task<InputBridgeOutputResult> SendAsync(
        IReadOnlyList<InputBridgeOutputAction> actions,
        InputBridgeSettingsData settings,
        InputBridgeContext context,
        string preview,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Preview renders TAB as a tab and ENTER as a line break, so empty means the template
            // produced nothing.
            if (string.IsNullOrEmpty(preview))
            {
                return Task.FromResult(InputBridgeOutputResult.Fail("剪贴板输出失败：模板没有可输出内容"));
            }

            // 剪贴板只能在 STA（界面）线程上写入
            var dispatcher = Application.Current?.Dispatcher;
            // With no WPF application there is no dispatcher, so the text is set on the calling
            // thread.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                Clipboard.SetText(preview);
            }
            else
            {
                dispatcher.Invoke(() => Clipboard.SetText(preview));
            }

            // If the paste keystrokes are refused, the text still stays on the clipboard for a
            // manual paste.
            return Task.FromResult(KeyboardOutputChannel.SendPasteShortcut()
                ? InputBridgeOutputResult.Ok("已复制并粘贴到当前前台窗口")
                : InputBridgeOutputResult.Fail("已复制到剪贴板，但粘贴按键被系统拒绝，请手动 Ctrl+V"));
        }
        catch (ExternalException ex)
        {
            // Clipboard failures surface as ExternalException and become a failed result; a
            // cancelled token throws straight out of this method.
            return Task.FromResult(InputBridgeOutputResult.Fail($"剪贴板输出失败：{ex.Message}"));
        }
    }
}
