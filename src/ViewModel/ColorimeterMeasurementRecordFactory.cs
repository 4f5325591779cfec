/*
 * Turns one colorimeter measurement frame into a display item, plus text summaries of its spectrum
 * and of the frame. ComputeColor derives color values from the frame's XYZ and observer code.
 * Build takes an already computed color, such as ComputeColor's result, and an optional
 * difference. It copies these into a ColorimeterMeasurementItem along with the caller-supplied
 * labels and status texts.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using 光泽度Pro.Core.Products.Colorimeter;

namespace 光泽度Pro.ViewModel;

public static class ColorimeterMeasurementRecordFactory
{
    public static ColorimeterComputedColor ComputeColor(ColorimeterMeasureFrame measurement)
    {
        return ColorimetryCalculator.Compute(measurement.Xyz, measurement.Light.ObserverCode);
    }

    public static ColorimeterMeasurementRecordBuildResult Build(
        ColorimeterMeasureFrame measurement,
        ColorimeterComputedColor color,
        ColorimeterColorDifference difference,
        string formula,
        string illuminant,
        string observer,
        string standardStatusText,
        string notEvaluatedStatusText,
        string standardKindText,
        string sampleKindText,
        DateTime? timestamp = null,
        string? displayName = null)
    {
        // The Id is the tick count of createdAt, so passing the same timestamp twice yields the
        // same Id.
        DateTime createdAt = timestamp ?? DateTime.Now;
        bool isStandard = measurement.SampleKind == ColorimeterSampleKind.Standard;
        string typeText = isStandard ? standardKindText : sampleKindText;
        string spectrumSummary = FormatSpectrumSummary(measurement.Spectrum);

        // Without a display name, the name is fixed at "STD_001" or "SMP_001". Standards take
        // standardStatusText. Samples take notEvaluatedStatusText when difference is null,
        // otherwise "PASS" or "FAIL" from IsPass. All delta fields fall back to 0 when there is no
        // difference.
        ColorimeterMeasurementItem item = new()
        {
            Id = createdAt.Ticks.ToString(CultureInfo.InvariantCulture),
            Name = string.IsNullOrWhiteSpace(displayName)
                ? (isStandard ? "STD" : "SMP") + "_001"
                : displayName.Trim(),
            Timestamp = createdAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Type = isStandard ? "standard" : "sample",
            Status = isStandard
                ? standardStatusText
                : difference == null
                    ? notEvaluatedStatusText
                    : difference.IsPass ? "PASS" : "FAIL",
            Formula = formula,
            Illuminant = illuminant,
            Observer = observer,
            X = color.Xyz.X,
            Y = color.Xyz.Y,
            Z = color.Xyz.Z,
            L = color.Lab.L,
            A = color.Lab.A,
            B = color.Lab.B,
            C = color.Lch.C,
            H = color.Lch.H,
            Hex = color.Rgb.Hex,
            DeltaL = difference?.DeltaL ?? 0,
            DeltaA = difference?.DeltaA ?? 0,
            DeltaB = difference?.DeltaB ?? 0,
            DeltaE76 = difference?.DeltaE76 ?? 0,
            DeltaE00 = difference?.DeltaE00 ?? 0,
            DeltaECmc = difference?.DeltaECmc ?? 0,
            DeltaE94 = difference?.DeltaE94 ?? 0,
            Spectrum = new ObservableCollection<double>(measurement.Spectrum)
        };

        // XYZ comes from the raw frame at three decimals, while Lab comes from the computed color
        // at two.
        string lastFrameSummary = $"{typeText} XYZ=({measurement.Xyz.X:F3}, {measurement.Xyz.Y:F3}, {measurement.Xyz.Z:F3}) Lab=({color.Lab.L:F2}, {color.Lab.A:F2}, {color.Lab.B:F2})";

        return new ColorimeterMeasurementRecordBuildResult(item, spectrumSummary, lastFrameSummary);
    }

    public static string FormatSpectrumSummary(IReadOnlyList<double> spectrum)
    {
        // Example: [12.34, 5] gives "12.3 / 5.0"; an empty spectrum gives an empty string.
        return string.Join(" / ", spectrum.Select(value => value.ToString("F1", CultureInfo.InvariantCulture)));
    }
}
