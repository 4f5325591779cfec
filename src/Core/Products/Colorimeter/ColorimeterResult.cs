namespace 光泽度Pro.Core.Products.Colorimeter;

/// <summary>
/// 色度计结果的 RGB 颜色值。
/// </summary>
public readonly record struct ColorimeterRgb(byte R, byte G, byte B, string Hex);

/// <summary>
/// 色度计计算得到的颜色数据。
/// </summary>
public sealed record ColorimeterComputedColor(
    ColorimeterXyz Xyz,
    ColorimeterLab Lab,
    ColorimeterLch Lch,
    ColorimeterRgb Rgb);

/// <summary>
/// 色度计的色差与判定结果。
/// </summary>
public sealed record ColorimeterColorDifference(
    double DeltaL,
    double DeltaA,
    double DeltaB,
    double DeltaE76,
    double DeltaE00,
    double DeltaECmc,
    double DeltaE94,
    bool IsPass);
