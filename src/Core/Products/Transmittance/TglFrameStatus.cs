namespace 光泽度Pro.Core.Products.Transmittance;

/// <summary>
/// TGL 回复状态字节（0…5）。
/// </summary>
public enum TglFrameStatus
{
    Ok,
    LengthError,
    Unsupported,
    VerifyError,
    ChannelUnsupported,
    Busy
}
