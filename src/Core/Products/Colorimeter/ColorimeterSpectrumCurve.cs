namespace 光泽度Pro.Core.Products.Colorimeter;

/// <summary>
/// AS7341 八通道（F1–F8）→ 反射率曲线：各通道对白板求反射率，再在 400–700 nm（10 nm 步长）上
/// 于各通道中心波长之间线性插值，两端以外取端点值。
/// </summary>
public static class ColorimeterSpectrumCurve
{
    private const string AlgorithmVersion = "as7341-linear-1";

    // AS7341 F1–F8 通道中心波长（nm）
    private static readonly int[] ChannelCenters = { 415, 445, 480, 515, 555, 590, 630, 680 };

    // 仪器经白板校准（CA 10）后，C4 回传的通道值已相对白板（约 40…66，图表纵轴固定 0–120 %），
    // 因此默认白板为每通道 100。
    private static readonly double[] DefaultWhiteBoard = ChannelCenters.Select(_ => 100d).ToArray();

    public static IReadOnlyList<int> FittedWavelengths { get; } = Enumerable.Range(0, 31).Select(index => 400 + index * 10).ToArray();

    public static ColorimeterSpectrumCurveResult Build(IReadOnlyList<double> rawChannels, IReadOnlyList<double>? whiteBoard, string whiteBoardSource)
    {
        var white = whiteBoard ?? DefaultWhiteBoard;
        var count = Math.Min(rawChannels.Count, ChannelCenters.Length);
        var reflectance = Enumerable.Range(0, count).Select(index => rawChannels[index] / white[index] * 100d).ToArray();
        var fitted = FittedWavelengths.Select(wavelength => Interpolate(reflectance, wavelength)).ToArray();
        return new ColorimeterSpectrumCurveResult(AlgorithmVersion, rawChannels, reflectance, fitted, FittedWavelengths, white, whiteBoardSource);
    }

    private static double Interpolate(double[] reflectance, int wavelength)
    {
        if (wavelength <= ChannelCenters[0])
        {
            return reflectance[0];
        }

        for (var index = 1; index < reflectance.Length; index++)
        {
            if (wavelength <= ChannelCenters[index])
            {
                var ratio = (double)(wavelength - ChannelCenters[index - 1]) / (ChannelCenters[index] - ChannelCenters[index - 1]);
                return reflectance[index - 1] + (reflectance[index] - reflectance[index - 1]) * ratio;
            }
        }

        return reflectance[^1];
    }
}
