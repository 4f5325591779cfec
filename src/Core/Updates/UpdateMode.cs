namespace 光泽度Pro.Core.Updates;

// 更新源选择；update-settings.json 按名称保存。缺省（0）为 Auto：局域网与广域网都检查。
public enum UpdateMode
{
    Auto = 0,
    LanOnly,
    WanOnly,
    Disabled
}
