namespace 光泽度Pro.Core.Products;

/// <summary>
/// 产品类型；Unknown 必须为 0（default 即未设置），其余顺序与 BLE 广播码 1–4 一致。
/// </summary>
public enum ProductKind
{
    Unknown = 0,
    Gloss,
    Colorimeter,
    Reflectance,
    Transmittance
}

/// <summary>
/// 产品能力标志。
/// </summary>
[Flags]
public enum ProductCapabilities
{
    None = 0,
    Measure = 1,
    History = 2,
    Standard = 4,
    Calibration = 8,
    Settings = 16,
    Factory = 32,
    Report = 64,
    Export = 128,
    CloudSync = 256,
    DeviceHistorySync = 512,
    SceneMapping = 1024
}
