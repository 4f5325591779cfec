/*
 * Checks ColorimetryCalculator against known Lab pairs. The cases are ΔE2000 on published
 * reference pairs, the XYZ-to-Lab/LCh/hex conversion of sRGB red, the ΔE76 tolerance edge, and
 * which of four ΔE values GetActiveDeltaE returns for each formula name.
 */
using 光泽度Pro.Core.Products.Colorimeter;

namespace 光泽度Pro.Tests.Core;

public class ColorimetryCalculatorTests
{
    /// <summary>
    /// Colors are built from Lab alone with the other parts zeroed, so the assertions here depend
    /// only on Lab.
    /// </summary>
    private static ColorimeterComputedColor FromLab(double l, double a, double b)
        => new(new ColorimeterXyz(0, 0, 0), new ColorimeterLab(l, a, b), new ColorimeterLch(l, 0, 0), new ColorimeterRgb(0, 0, 0, "#000000"));

    // Sharma, Wu, Dalal (2005) CIEDE2000 测试数据中的配对
    [Theory]
    [InlineData(50.0000, 2.6772, -79.7751, 50.0000, 0.0000, -82.7485, 2.0425)]
    [InlineData(50.0000, 0.0000, 0.0000, 50.0000, -1.0000, 2.0000, 2.3669)]
    [InlineData(50.0000, 2.5000, 0.0000, 73.0000, 25.0000, -18.0000, 27.1492)]
    [InlineData(60.2574, -34.0099, 36.2677, 60.4626, -34.1751, 39.4387, 1.2644)]
    public void DeltaE2000_matches_published_pairs(double l1, double a1, double b1, double l2, double a2, double b2, double expected)
    {
        // The tolerance of 10 only affects the verdict, not DeltaE00, which is compared to four
        // decimals.
        var difference = ColorimetryCalculator.Compare(FromLab(l1, a1, b1), FromLab(l2, a2, b2), 10, "dE*00");
        Assert.Equal(expected, difference.DeltaE00, 4);
    }

    [Fact]
    public void Xyz_of_srgb_red_gives_its_lab_lch_and_hex()
    {
        var color = ColorimetryCalculator.Compute(new ColorimeterXyz(41.24, 21.26, 1.93), 0);
        Assert.Equal(53.24, color.Lab.L, 1);
        Assert.Equal(80.09, color.Lab.A, 0);
        Assert.Equal(67.20, color.Lab.B, 0);
        // Chroma is the length of (a, b).
        Assert.Equal(Math.Sqrt(color.Lab.A * color.Lab.A + color.Lab.B * color.Lab.B), color.Lch.C, 6);
        Assert.Equal("#FF0000", color.Rgb.Hex);
    }

    [Fact]
    public void DeltaE76_by_hand_and_pass_at_the_tolerance_edge()
    {
        var standard = FromLab(50, 0, 0);
        var sample = FromLab(53, 4, 0);

        var atEdge = ColorimetryCalculator.Compare(standard, sample, 5.0, "dE*ab");
        // Worked: √(3² + 4²) = 5, so the sample sits exactly on the 5.0 tolerance.
        Assert.Equal(5.0, atEdge.DeltaE76, 10);
        Assert.Equal(3.0, atEdge.DeltaL, 10);
        // Equal to the tolerance passes; at 4.99 it fails, and both "dE*ab" and "CIE76" select
        // ΔE76.
        Assert.True(atEdge.IsPass);
        Assert.False(ColorimetryCalculator.Compare(standard, sample, 4.99, "CIE76").IsPass);
    }

    [Fact]
    public void Active_delta_e_follows_both_formula_vocabularies()
    {
        // Arguments are ΔE76, ΔE2000, ΔEcmc and ΔE94 in that order; each formula name picks its
        // own slot.
        Assert.Equal(1, ColorimetryCalculator.GetActiveDeltaE(1, 2, 3, 4, "CIE76"));
        Assert.Equal(2, ColorimetryCalculator.GetActiveDeltaE(1, 2, 3, 4, "CIE2000"));
        Assert.Equal(3, ColorimetryCalculator.GetActiveDeltaE(1, 2, 3, 4, "dE*cmc"));
        Assert.Equal(4, ColorimetryCalculator.GetActiveDeltaE(1, 2, 3, 4, "dE*94"));
        Assert.Equal(2, ColorimetryCalculator.GetActiveDeltaE(1, 2, 3, 4, "dE*00"));
    }
}
