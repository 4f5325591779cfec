namespace 光泽度Pro.Core.Products.Colorimeter;

/// <summary>
/// 色度计测量样本类型（线路 01 标样 / 02 样品）。
/// </summary>
public enum ColorimeterSampleKind
{
    Unknown = 0,
    Standard = 1,
    Sample = 2
}

/// <summary>
/// 色度计回复帧类型。
/// </summary>
public enum ColorimeterFrameKind
{
    Measure,
    DeviceInfo,
    CalibrationValue,
    SettingsAck,
    CalibrationAck,
    CalibrationWriteAck,
    FactoryResetAck,
    FactoryResponse
}
