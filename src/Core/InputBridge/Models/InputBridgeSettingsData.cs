/*
 * Extends the output options with the bridge's on/off and pause state, trigger mode, hotkeys and
 * the list of saved profiles.
 */
using System.Collections.Generic;
using System.Linq;

namespace 光泽度Pro.Core.InputBridge.Models;

/// <summary>
/// 智能输入桥设置（随项目保存）。
/// </summary>
public sealed class InputBridgeSettingsData : InputBridgeOutputOptions
{
    public bool Enabled { get; set; }
    public bool IsPaused { get; set; }
    public string ProfileName { get; set; } = "";

    /// <summary>
    /// 触发方式："auto" 每次测量后自动输出，"manual" 手动发送。
    /// </summary>
    public string TriggerMode { get; set; } = "auto";

    public string SendHotkey { get; set; } = "F8";
    public string PauseHotkey { get; set; } = "F9";
    public string EmergencyStopHotkey { get; set; } = "F10";
    public List<InputBridgeProfileData> Profiles { get; set; } = new();

    /// <summary>
    /// MemberwiseClone would share the Profiles list, so each profile is cloned into a new list to
    /// keep edits on the copy apart from the original.
    /// </summary>
    public InputBridgeSettingsData Clone()
    {
        var clone = (InputBridgeSettingsData)MemberwiseClone();
        clone.Profiles = Profiles.Select(item => item.Clone()).ToList();
        return clone;
    }
}
