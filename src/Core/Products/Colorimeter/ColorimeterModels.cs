/*
 * Immutable colorimeter value types: an XYZ triple, light information pairing a raw byte with
 * decoded codes, and a settings payload of numeric codes and per-formula tolerances.
 */
namespace 光泽度Pro.Core.Products.Colorimeter;

public readonly record struct ColorimeterXyz(double X, double Y, double Z);

public readonly record struct ColorimeterLightInfo(byte Raw, int LightTypeCode, int ObserverCode);

public sealed record ColorimeterSettingsPayload
{
    public int ColorSpaceCode { get; init; }
    public int LightTypeCode { get; init; } = 5;
    public int ObserverCode { get; init; } = 1;
    public int SecondLightTypeCode { get; init; } = 5;
    public int SecondObserverCode { get; init; }
    public int DeltaFormulaCode { get; init; } = 2;
    public int LanguageCode { get; init; }
    /// <summary>
    /// These tolerances default to 2.0, while the evaluator's own fallback is 1.0.
    /// </summary>
    public double DeltaE76Tolerance { get; init; } = 2.0;
    public double CmcTolerance { get; init; } = 2.0;
    public double DeltaE00Tolerance { get; init; } = 2.0;
    public double DeltaE94Tolerance { get; init; } = 2.0;
}
