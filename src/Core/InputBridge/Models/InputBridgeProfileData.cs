/*
 * A named set of output options; Clone gives an independent copy since every field is a value or
 * string.
 */
namespace 光泽度Pro.Core.InputBridge.Models;

/// <summary>
/// 智能输入桥配置档案：一组可一键应用的输出选项。
/// </summary>
public sealed class InputBridgeProfileData : InputBridgeOutputOptions
{
    public string Name { get; set; } = "";
    public bool AutoOutput { get; set; }

    public InputBridgeProfileData Clone()
    {
        return (InputBridgeProfileData)MemberwiseClone();
    }
}
