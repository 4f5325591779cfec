/*
 * Turns one raw colorimeter frame into a measurement record and, when a usable standard sample is
 * supplied, judges it against that standard. Evaluate resolves the formula and tolerance and
 * builds the sample and standard colors, from XYZ when all three components parse and from L*a*b*
 * otherwise. It hands both colors to ColorimetryCalculator.Compare, then appends the colour values
 * and any differences to the record. Pass/fail and the summary are filled in only when a
 * comparison happened.
 */
using System.Globalization;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Core.Products.Colorimeter;

public sealed class ColorimeterMeasurementEvaluator : IProductMeasurementEvaluator
{
    public MeasurementRecordData Evaluate(ProductFrameData frame, StandardSampleData? standard, ProductSettingsData settings)
    {
        // Formula precedence is a non-blank settings "colorimeterFormula", then a non-blank frame
        // "formula", then "CIE2000"; blank or whitespace-only text counts as missing.
        var formula = GetText(settings, "colorimeterFormula", GetText(frame, "formula", "CIE2000"));
        var tolerance = GetTolerance(standard, settings);
        var sample = BuildComputedColor(frame);
        var standardColor = BuildStandardColor(standard);
        // The difference is null both when no standard is passed and when the standard has neither
        // a full XYZ nor a full L*a*b* set.
        var difference = standardColor is null ? null : ColorimetryCalculator.Compare(standardColor, sample, tolerance, formula);
        var record = new MeasurementRecordData
        {
            ProductKind = ProductRegistry.ToKey(ProductKind.Colorimeter),
            RecordType = GetText(frame, "recordType", "sample"),
            Name = GetText(frame, "name", ""),
            MeasuredAt = DateTime.Now,
            StandardSampleId = standard?.Id
        };

        AddColorValues(record, sample, difference, formula);
        // Without a comparison the record's Result is left as constructed, so no status, summary
        // or field result is written.
        if (difference is not null)
        {
            var key = ColorimetryCalculator.GetActiveDeltaEKey(formula);
            var deltaE = ColorimetryCalculator.GetActiveDeltaE(difference.DeltaE76, difference.DeltaE00, difference.DeltaECmc, difference.DeltaE94, formula);
            record.Result.OverallStatus = difference.IsPass ? "pass" : "fail";
            // "0.###" with the invariant culture keeps at most three decimals and drops trailing
            // zeros: 1.23456 gives "1.235" and 1.5 gives "1.5".
            record.Result.Summary = key + "=" + deltaE.ToString("0.###", CultureInfo.InvariantCulture);
            record.Result.FieldResults.Add(new FieldResultData
            {
                FieldKey = key,
                Difference = deltaE,
                Tolerance = tolerance,
                Status = record.Result.OverallStatus,
                Message = record.Result.Summary
            });
        }

        return record;
    }

    private static void AddColorValues(MeasurementRecordData record, ColorimeterComputedColor sample, ColorimeterColorDifference? difference, string formula)
    {
        // Display orders step by 10, so values can be slotted between them, as ΔECMC is at 145.
        record.Values.Add(Number("x", "X", sample.Xyz.X, "measurement", 10));
        record.Values.Add(Number("y", "Y", sample.Xyz.Y, "measurement", 20));
        record.Values.Add(Number("z", "Z", sample.Xyz.Z, "measurement", 30));
        record.Values.Add(Number("l", "L*", sample.Lab.L, "measurement", 40));
        record.Values.Add(Number("a", "a*", sample.Lab.A, "measurement", 50));
        record.Values.Add(Number("b", "b*", sample.Lab.B, "measurement", 60));
        record.Values.Add(Number("c", "C*", sample.Lch.C, "measurement", 70));
        record.Values.Add(Number("h", "h", sample.Lch.H, "measurement", 80));
        record.Values.Add(new MeasurementValueData { Key = "hex", Label = "HEX", TextValue = sample.Rgb.Hex, Role = "visual", DisplayOrder = 90 });

        if (difference is null)
        {
            return;
        }

        var status = difference.IsPass ? "pass" : "fail";
        record.Values.Add(Number("deltaL", "ΔL", difference.DeltaL, "difference", 100));
        record.Values.Add(Number("deltaA", "Δa", difference.DeltaA, "difference", 110));
        record.Values.Add(Number("deltaB", "Δb", difference.DeltaB, "difference", 120));
        // All four ΔE values get the same status, taken once from difference.IsPass, whichever
        // formula is active.
        record.Values.Add(Number("deltaE76", "ΔE76", difference.DeltaE76, "judgement", 130, status));
        record.Values.Add(Number("deltaE00", "ΔE00", difference.DeltaE00, "judgement", 140, status));
        record.Values.Add(Number("deltaECmc", "ΔECMC", difference.DeltaECmc, "judgement", 145, status));
        record.Values.Add(Number("deltaE94", "ΔE94", difference.DeltaE94, "judgement", 150, status));
    }

    private static ColorimeterComputedColor BuildComputedColor(ProductFrameData frame)
    {
        // XYZ is used only if all three of x, y and z parse; if even one is missing or unparsable,
        // the whole frame falls back to L*a*b*.
        if (TryGetNumber(frame, "x", out var x) && TryGetNumber(frame, "y", out var y) && TryGetNumber(frame, "z", out var z))
        {
            return ColorimetryCalculator.Compute(new ColorimeterXyz(x, y, z), 0);
        }

        // Missing or unparsable L*, a* or b* become 0.0 rather than failing.
        var l = GetNumber(frame, "l");
        var a = GetNumber(frame, "a");
        var b = GetNumber(frame, "b");
        return BuildFromLab(l, a, b, GetText(frame, "hex", "#000000"));
    }

    private static ColorimeterComputedColor? BuildStandardColor(StandardSampleData? standard)
    {
        if (standard is null)
        {
            return null;
        }

        if (TryGetStandardNumber(standard, "x", out var x) && TryGetStandardNumber(standard, "y", out var y) && TryGetStandardNumber(standard, "z", out var z))
        {
            return ColorimetryCalculator.Compute(new ColorimeterXyz(x, y, z), 0);
        }

        // Unlike the frame path, an incomplete L*a*b* standard yields null instead of zeros, which
        // skips the comparison.
        if (!TryGetStandardNumber(standard, "l", out var l)
            || !TryGetStandardNumber(standard, "a", out var a)
            || !TryGetStandardNumber(standard, "b", out var b))
        {
            return null;
        }

        return BuildFromLab(l, a, b, standard.Values.FirstOrDefault(item => item.Key == "hex")?.TextValue ?? "#000000");
    }

    private static ColorimeterComputedColor BuildFromLab(double l, double a, double b, string hex)
    {
        // For a = -3 and b = -4, C = 5 and atan2 gives about -126.87°, which is shifted to 233.13°
        // so hue stays in [0, 360).
        var c = Math.Sqrt(a * a + b * b);
        var h = Math.Atan2(b, a) * 180.0 / Math.PI;
        if (h < 0.0)
        {
            h += 360.0;
        }

        return new ColorimeterComputedColor(
            new ColorimeterXyz(0, 0, 0),
            new ColorimeterLab(l, a, b),
            new ColorimeterLch(l, c, h),
            new ColorimeterRgb(0, 0, 0, hex));
    }

    private static MeasurementValueData Number(string key, string label, double value, string role, int order, string status = "")
        => new()
        {
            Key = key,
            Label = label,
            NumberValue = value,
            Role = role,
            Status = status,
            DisplayOrder = order
        };

    private static double GetTolerance(StandardSampleData? standard, ProductSettingsData settings)
    {
        // The first tolerance keyed "deltaE00" or "deltaE76" in list order wins, regardless of
        // which formula is active.
        var deltaTolerance = standard?.Tolerances.FirstOrDefault(item => item.FieldKey is "deltaE00" or "deltaE76")?.AbsoluteTolerance;
        if (deltaTolerance is not null)
        {
            return deltaTolerance.Value;
        }

        // Used only when the standard has no such tolerance; 1.0 applies when the setting is
        // absent.
        return settings.NumberValues.TryGetValue("colorimeterTolerance", out var value) ? value : 1.0;
    }

    private static string GetText(ProductSettingsData settings, string key, string fallback)
        => settings.TextValues.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    private static string GetText(ProductFrameData frame, string key, string fallback)
        => frame.Properties.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    private static double GetNumber(ProductFrameData frame, string key)
        => TryGetNumber(frame, key, out var value) ? value : 0.0;

    private static bool TryGetNumber(ProductFrameData frame, string key, out double value)
    {
        // Pre-set because the && short-circuits; a missing key returns false with 0.0, and a
        // failed parse also leaves 0.0.
        value = 0.0;
        return frame.Properties.TryGetValue(key, out var text)
               && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetStandardNumber(StandardSampleData standard, string key, out double value)
    {
        // Reads the first entry with the key; a missing key or a null number gives 0.0.
        value = standard.Values.FirstOrDefault(item => item.Key == key)?.NumberValue ?? 0.0;
        return standard.Values.Any(item => item.Key == key && item.NumberValue is not null);
    }
}
