/*
 * Bundles a built measurement item with its spectrum and frame summary texts.
 */
namespace 光泽度Pro.ViewModel;

public sealed record ColorimeterMeasurementRecordBuildResult(
    ColorimeterMeasurementItem Item,
    string SpectrumSummary,
    string LastFrameSummary);
