namespace 光泽度Pro.Core.Protocols;

/// <summary>
/// 光泽度/反射率设备帧格式；名称作为 protocol 属性写出。
/// </summary>
public enum DeviceFrameProtocol
{
    Legacy5AA5,
    Esp32V3AA55,
    Esp32LegacyAA
}
