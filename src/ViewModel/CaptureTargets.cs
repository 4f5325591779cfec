namespace 光泽度Pro.ViewModel;

/// <summary>
/// 当前测量结果记入标准品还是样品；Sample 为 0（未设置即样品）。
/// </summary>
public enum MeasurementCaptureTarget
{
    Sample = 0,
    Standard
}

/// <summary>
/// 反射率不透明度测量的待采集槽位；None 为 0（空闲）。
/// </summary>
public enum ReflectanceOpacityCaptureSlot
{
    None = 0,
    Black,
    White
}
