/*
 * Types a template into whatever window has focus by building Win32 SendInput keyboard events:
 * text as Unicode characters and special keys as virtual-key presses, one action at a time with a
 * short pause between. It also exposes a Ctrl+V helper used by the clipboard channel. The structs
 * mirror the native input layout so the size passed to SendInput matches.
 */
using 光泽度Pro.Core.InputBridge.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace 光泽度Pro.Core.InputBridge.Output;

/// <summary>
/// 通过 Win32 SendInput 把模板内容逐字键入当前前台窗口的输入框。
/// </summary>
public sealed class KeyboardOutputChannel : IInputBridgeOutputChannel
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const ushort VkTab = 0x09;
    private const ushort VkReturn = 0x0D;
    private const ushort VkControl = 0x11;
    private const ushort VkSpace = 0x20;
    private const ushort VkV = 0x56;

    /// <summary>
    /// 渠道唯一标识。
    /// </summary>
    public string ChannelKey => "keyboard";

    /// <summary>
    /// 将文字和特殊按键依次发送到前台窗口。
    /// </summary>
    public async Task<InputBridgeOutputResult> SendAsync(
        IReadOnlyList<InputBridgeOutputAction> actions,
        InputBridgeSettingsData settings,
        InputBridgeContext context,
        string preview,
        CancellationToken cancellationToken)
    {
        // No foreground window means there is nowhere to type, so nothing is sent.
        if (GetForegroundWindow() == nint.Zero)
        {
            return InputBridgeOutputResult.Fail("键盘输入失败：未检测到前台窗口");
        }

        foreach (var action in actions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var inputs = new List<Input>();
            if (action.Kind == InputBridgeOutputActionKind.Text)
            {
                // Each UTF-16 code unit goes in the scan field with the Unicode flag and virtual
                // key 0, as a down then up event; "12.3" yields eight events.
                foreach (var character in action.Text)
                {
                    inputs.Add(KeyInput(0, character, KeyEventUnicode));
                    inputs.Add(KeyInput(0, character, KeyEventUnicode | KeyEventKeyUp));
                }
            }
            else
            {
                // Any key other than Tab or Enter is sent as Space.
                var key = action.Key switch
                {
                    InputBridgeSpecialKey.Tab => VkTab,
                    InputBridgeSpecialKey.Enter => VkReturn,
                    _ => VkSpace
                };
                inputs.Add(KeyInput(key, 0, 0));
                inputs.Add(KeyInput(key, 0, KeyEventKeyUp));
            }

            // All events of one action go in a single SendInput call; a partial insert counts as
            // failure and stops the remaining actions.
            if (!Send(inputs))
            {
                return InputBridgeOutputResult.Fail("键盘输入失败：系统拒绝了模拟按键（目标窗口可能以管理员权限运行）");
            }

            // 给目标程序切换输入框的时间
            await Task.Delay(30, cancellationToken);
        }

        return InputBridgeOutputResult.Ok("已填入当前前台窗口");
    }

    /// <summary>
    /// 向前台窗口发送 Ctrl+V。
    /// </summary>
    internal static bool SendPasteShortcut()
    {
        // Control down, V down, V up, Control up, so the target sees Ctrl held while V is pressed.
        return Send(new List<Input>
        {
            KeyInput(VkControl, 0, 0),
            KeyInput(VkV, 0, 0),
            KeyInput(VkV, 0, KeyEventKeyUp),
            KeyInput(VkControl, 0, KeyEventKeyUp)
        });
    }

    private static bool Send(List<Input> inputs)
    {
        var array = inputs.ToArray();
        // SendInput returns how many events it inserted; true only if that equals the count sent.
        return SendInput((uint)array.Length, array, Marshal.SizeOf<Input>()) == array.Length;
    }

    private static Input KeyInput(ushort virtualKey, ushort scan, uint flags)
    {
        return new Input
        {
            Type = InputKeyboard,
            Data = new InputUnion
            {
                Keyboard = new KeyboardInput { VirtualKey = virtualKey, Scan = scan, Flags = flags }
            }
        };
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        /// <summary>
        /// The mouse member is never filled but makes the union as large as the native one, so
        /// Marshal.SizeOf&lt;Input&gt;() matches what SendInput expects.
        /// </summary>
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
