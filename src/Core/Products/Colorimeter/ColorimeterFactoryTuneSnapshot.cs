/*
 * Immutable record grouping fifteen integer tuning and clear-channel readings into one
 * value-compared snapshot.
 */
namespace 光泽度Pro.Core.Products.Colorimeter;

public sealed record ColorimeterFactoryTuneSnapshot(int LedCurrent, int Gain, int IntegrationTime, int TargetClear, int LowerClear, int UpperClear, int HardHighClear, int SaturationLimit, int DarkMode, int DarkValid, int Clear1, int Clear2, int PeakRaw, int SaturationFlags, int ResultStatus);
