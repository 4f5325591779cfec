/*
 * Describes one output step: Text carries literal characters, while Key selects a special key;
 * each field is read only for its kind.
 */
namespace 光泽度Pro.Core.InputBridge.Models;

public enum InputBridgeOutputActionKind
{
    Text,
    Key
}

public enum InputBridgeSpecialKey
{
    Tab,
    Enter,
    Space
}

/// <summary>
/// 模板展开后的一步输出：一段文字或一个特殊按键。
/// </summary>
public sealed class InputBridgeOutputAction
{
    public InputBridgeOutputActionKind Kind { get; init; }
    public string Text { get; init; } = "";
    public InputBridgeSpecialKey Key { get; init; }
}
