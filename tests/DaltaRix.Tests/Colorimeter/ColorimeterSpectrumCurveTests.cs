/*
 * Checks that ColorimeterSpectrumCurve.Build maps eight channel readings onto the 31 fitted
 * wavelengths as reflectance percentages. It covers a raw reading equal to the white board, and
 * the default white board with linear interpolation between band centres.
 */
using 光泽度Pro.Core.Products.Colorimeter;

namespace 光泽度Pro.Tests.Colorimeter;

public class ColorimeterSpectrumCurveTests
{
    [Fact]
    public void Raw_equal_to_white_board_is_100_percent_across_fitted_wavelengths()
    {
        var whiteBoard = new double[] { 1210, 1530, 1880, 2040, 2290, 2410, 2600, 1950 };
        // The raw reading equals the white board, so every fitted point is 100%.
        var curve = ColorimeterSpectrumCurve.Build(whiteBoard, whiteBoard, "test");

        Assert.Equal(ColorimeterSpectrumCurve.FittedWavelengths, curve.FittedWavelengths);
        Assert.Equal(31, curve.FittedReflectance.Count);
        Assert.All(curve.FittedReflectance, value => Assert.Equal(100, value, 9));
    }

    [Fact]
    public void Default_white_board_keeps_calibrated_channels_and_interpolates_between_band_centres()
    {
        var channels = new double[] { 40, 45, 50, 55, 60, 62, 64, 66 };
        // With no white board and the default label, the channel values are used as reflectance
        // directly.
        var curve = ColorimeterSpectrumCurve.Build(channels, null, "default-android-white-board");
        double At(int wavelength) => curve.FittedReflectance[ColorimeterSpectrumCurve.FittedWavelengths.ToList().IndexOf(wavelength)];

        Assert.Equal(40, At(400), 9);   // 415 nm 以下取 F1
        Assert.Equal(42.5, At(430), 9); // F1 415 → F2 445 的中点
        Assert.Equal(65.6, At(670), 9); // F7 630 → F8 680 的 4/5
        Assert.Equal(66, At(700), 9);   // 680 nm 以上取 F8
    }
}
