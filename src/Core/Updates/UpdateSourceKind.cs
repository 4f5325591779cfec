namespace 光泽度Pro.Core.Updates;

// 找到更新的来源：局域网或广域网
public enum UpdateSourceKind
{
    Lan,
    Wan
}
