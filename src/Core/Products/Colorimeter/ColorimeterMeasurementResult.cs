namespace 光泽度Pro.Core.Products.Colorimeter;

/// <summary>
/// CIELAB 颜色值。
/// </summary>
/// <param name="L">亮度</param>
/// <param name="A">红-绿轴</param>
/// <param name="B">蓝-黄轴</param>
public readonly record struct ColorimeterLab(double L, double A, double B);

/// <summary>
/// CIELCh 极坐标颜色值。
/// </summary>
/// <param name="L">亮度</param>
/// <param name="C">色度</param>
/// <param name="H">色相角</param>
public readonly record struct ColorimeterLch(double L, double C, double H);
