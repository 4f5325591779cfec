namespace 光泽度Pro.Core.Products.Colorimeter;

/// <summary>
/// 色度计算：XYZ → Lab / LCh / RGB，以及 ΔE76、ΔE94、ΔE CMC、ΔE2000 色差（CIE 公布公式，参考白 D65）。
/// </summary>
public static class ColorimetryCalculator
{
    // D65 参考白：观察者 0 = 2°，1 = 10°
    private static readonly ColorimeterXyz WhiteD65Observer2 = new(95.047, 100.0, 108.883);
    private static readonly ColorimeterXyz WhiteD65Observer10 = new(94.811, 100.0, 107.304);

    public static ColorimeterComputedColor Compute(ColorimeterXyz xyz, int observerCode)
    {
        var white = observerCode == 1 ? WhiteD65Observer10 : WhiteD65Observer2;
        var fx = LabF(xyz.X / white.X);
        var fy = LabF(xyz.Y / white.Y);
        var fz = LabF(xyz.Z / white.Z);
        var lab = new ColorimeterLab(116.0 * fy - 16.0, 500.0 * (fx - fy), 200.0 * (fy - fz));
        return new ColorimeterComputedColor(xyz, lab, ToLch(lab), ToRgb(xyz));
    }

    public static ColorimeterColorDifference Compare(
        ColorimeterComputedColor standard,
        ColorimeterComputedColor sample,
        double tolerance,
        string formula)
    {
        var reference = standard.Lab;
        var measured = sample.Lab;
        var deltaE76 = DeltaE76(reference, measured);
        var deltaE00 = DeltaE2000(reference, measured);
        var deltaECmc = DeltaECmc(reference, measured);
        var deltaE94 = DeltaE94(reference, measured);
        var active = GetActiveDeltaE(deltaE76, deltaE00, deltaECmc, deltaE94, formula);
        return new ColorimeterColorDifference(
            measured.L - reference.L,
            measured.A - reference.A,
            measured.B - reference.B,
            deltaE76,
            deltaE00,
            deltaECmc,
            deltaE94,
            active <= tolerance);
    }

    /// <summary>
    /// 按公式名取当前判定用的 ΔE；接受界面名称（dE*ab/dE*cmc/dE*00/dE*94）与记录名称（CIE76/CIE2000）。
    /// </summary>
    public static double GetActiveDeltaE(double deltaE76, double deltaE00, double deltaECmc, double deltaE94, string formula)
    {
        return GetActiveDeltaEKey(formula) switch
        {
            "deltaE76" => deltaE76,
            "deltaECmc" => deltaECmc,
            "deltaE94" => deltaE94,
            _ => deltaE00
        };
    }

    /// <summary>
    /// 按公式名取判定字段键（deltaE76/deltaECmc/deltaE94/deltaE00），公式名同 <see cref="GetActiveDeltaE"/>。
    /// </summary>
    public static string GetActiveDeltaEKey(string? formula)
    {
        return (formula ?? "").Trim().ToLowerInvariant() switch
        {
            "de*ab" or "cie76" or "deltae76" => "deltaE76",
            "de*cmc" or "cmc" or "deltaecmc" => "deltaECmc",
            "de*94" or "cie94" or "deltae94" => "deltaE94",
            _ => "deltaE00"
        };
    }

    private static double LabF(double t)
    {
        const double delta = 6.0 / 29.0;
        return t > delta * delta * delta ? Math.Cbrt(t) : t / (3.0 * delta * delta) + 4.0 / 29.0;
    }

    private static ColorimeterLch ToLch(ColorimeterLab lab)
        => new(lab.L, Math.Sqrt(lab.A * lab.A + lab.B * lab.B), HueDegrees(lab.B, lab.A));

    private static double HueDegrees(double y, double x)
    {
        if (x == 0.0 && y == 0.0)
        {
            return 0.0;
        }

        var h = Math.Atan2(y, x) * 180.0 / Math.PI;
        return h < 0.0 ? h + 360.0 : h;
    }

    private static ColorimeterRgb ToRgb(ColorimeterXyz xyz)
    {
        // IEC 61966-2-1 sRGB（D65）
        var x = xyz.X / 100.0;
        var y = xyz.Y / 100.0;
        var z = xyz.Z / 100.0;
        var r = ToSrgbByte(3.2406 * x - 1.5372 * y - 0.4986 * z);
        var g = ToSrgbByte(-0.9689 * x + 1.8758 * y + 0.0415 * z);
        var b = ToSrgbByte(0.0557 * x - 0.2040 * y + 1.0570 * z);
        return new ColorimeterRgb(r, g, b, $"#{r:X2}{g:X2}{b:X2}");
    }

    private static byte ToSrgbByte(double linear)
    {
        linear = Math.Clamp(linear, 0.0, 1.0);
        var encoded = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1.0 / 2.4) - 0.055;
        return (byte)Math.Round(encoded * 255.0);
    }

    private static double DeltaE76(ColorimeterLab reference, ColorimeterLab sample)
    {
        var dl = sample.L - reference.L;
        var da = sample.A - reference.A;
        var db = sample.B - reference.B;
        return Math.Sqrt(dl * dl + da * da + db * db);
    }

    // CIE94（图文艺术：kL = kC = kH = 1，K1 = 0.045，K2 = 0.015），以标样为参考
    private static double DeltaE94(ColorimeterLab reference, ColorimeterLab sample)
    {
        var c1 = Math.Sqrt(reference.A * reference.A + reference.B * reference.B);
        var c2 = Math.Sqrt(sample.A * sample.A + sample.B * sample.B);
        var dl = reference.L - sample.L;
        var dc = c1 - c2;
        var da = reference.A - sample.A;
        var db = reference.B - sample.B;
        var dh2 = Math.Max(0.0, da * da + db * db - dc * dc);
        var sc = 1.0 + 0.045 * c1;
        var sh = 1.0 + 0.015 * c1;
        return Math.Sqrt(dl * dl + (dc / sc) * (dc / sc) + dh2 / (sh * sh));
    }

    // CMC l:c = 2:1（可接受性），以标样为参考
    private static double DeltaECmc(ColorimeterLab reference, ColorimeterLab sample)
    {
        const double l = 2.0;
        const double c = 1.0;
        var c1 = Math.Sqrt(reference.A * reference.A + reference.B * reference.B);
        var c2 = Math.Sqrt(sample.A * sample.A + sample.B * sample.B);
        var h1 = HueDegrees(reference.B, reference.A);
        var dl = reference.L - sample.L;
        var dc = c1 - c2;
        var da = reference.A - sample.A;
        var db = reference.B - sample.B;
        var dh2 = Math.Max(0.0, da * da + db * db - dc * dc);
        var sl = reference.L < 16.0 ? 0.511 : 0.040975 * reference.L / (1.0 + 0.01765 * reference.L);
        var sc = 0.0638 * c1 / (1.0 + 0.0131 * c1) + 0.638;
        var f = Math.Sqrt(Math.Pow(c1, 4) / (Math.Pow(c1, 4) + 1900.0));
        var t = h1 >= 164.0 && h1 <= 345.0
            ? 0.56 + Math.Abs(0.2 * Math.Cos(ToRadians(h1 + 168.0)))
            : 0.36 + Math.Abs(0.4 * Math.Cos(ToRadians(h1 + 35.0)));
        var sh = sc * (f * t + 1.0 - f);
        return Math.Sqrt(Math.Pow(dl / (l * sl), 2) + Math.Pow(dc / (c * sc), 2) + dh2 / (sh * sh));
    }

    // CIEDE2000（kL = kC = kH = 1）
    private static double DeltaE2000(ColorimeterLab lab1, ColorimeterLab lab2)
    {
        var c1 = Math.Sqrt(lab1.A * lab1.A + lab1.B * lab1.B);
        var c2 = Math.Sqrt(lab2.A * lab2.A + lab2.B * lab2.B);
        var meanC = (c1 + c2) / 2.0;
        var meanC7 = Math.Pow(meanC, 7);
        var g = 0.5 * (1.0 - Math.Sqrt(meanC7 / (meanC7 + Math.Pow(25.0, 7))));
        var a1 = (1.0 + g) * lab1.A;
        var a2 = (1.0 + g) * lab2.A;
        var c1Prime = Math.Sqrt(a1 * a1 + lab1.B * lab1.B);
        var c2Prime = Math.Sqrt(a2 * a2 + lab2.B * lab2.B);
        var h1Prime = HueDegrees(lab1.B, a1);
        var h2Prime = HueDegrees(lab2.B, a2);

        var deltaLPrime = lab2.L - lab1.L;
        var deltaCPrime = c2Prime - c1Prime;
        double deltaHuePrime;
        if (c1Prime * c2Prime == 0.0)
        {
            deltaHuePrime = 0.0;
        }
        else
        {
            deltaHuePrime = h2Prime - h1Prime;
            if (deltaHuePrime > 180.0)
            {
                deltaHuePrime -= 360.0;
            }
            else if (deltaHuePrime < -180.0)
            {
                deltaHuePrime += 360.0;
            }
        }

        var deltaHPrime = 2.0 * Math.Sqrt(c1Prime * c2Prime) * Math.Sin(ToRadians(deltaHuePrime / 2.0));
        var meanLPrime = (lab1.L + lab2.L) / 2.0;
        var meanCPrime = (c1Prime + c2Prime) / 2.0;
        double meanHPrime;
        if (c1Prime * c2Prime == 0.0)
        {
            meanHPrime = h1Prime + h2Prime;
        }
        else if (Math.Abs(h1Prime - h2Prime) <= 180.0)
        {
            meanHPrime = (h1Prime + h2Prime) / 2.0;
        }
        else
        {
            meanHPrime = h1Prime + h2Prime < 360.0
                ? (h1Prime + h2Prime + 360.0) / 2.0
                : (h1Prime + h2Prime - 360.0) / 2.0;
        }

        var t = 1.0
                - 0.17 * Math.Cos(ToRadians(meanHPrime - 30.0))
                + 0.24 * Math.Cos(ToRadians(2.0 * meanHPrime))
                + 0.32 * Math.Cos(ToRadians(3.0 * meanHPrime + 6.0))
                - 0.20 * Math.Cos(ToRadians(4.0 * meanHPrime - 63.0));
        var deltaTheta = 30.0 * Math.Exp(-Math.Pow((meanHPrime - 275.0) / 25.0, 2));
        var meanCPrime7 = Math.Pow(meanCPrime, 7);
        var rc = 2.0 * Math.Sqrt(meanCPrime7 / (meanCPrime7 + Math.Pow(25.0, 7)));
        var lOffset = (meanLPrime - 50.0) * (meanLPrime - 50.0);
        var sl = 1.0 + 0.015 * lOffset / Math.Sqrt(20.0 + lOffset);
        var sc = 1.0 + 0.045 * meanCPrime;
        var sh = 1.0 + 0.015 * meanCPrime * t;
        var rt = -Math.Sin(ToRadians(2.0 * deltaTheta)) * rc;

        var termL = deltaLPrime / sl;
        var termC = deltaCPrime / sc;
        var termH = deltaHPrime / sh;
        return Math.Sqrt(termL * termL + termC * termC + termH * termH + rt * termC * termH);
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
}
