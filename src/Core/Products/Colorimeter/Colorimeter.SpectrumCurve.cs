/*
 * Immutable result of a spectrum curve computation: raw, reflectance and fitted channels, fitted
 * wavelengths, and white-board values with their source.
 */
using System.Collections.Generic;

namespace 光泽度Pro.Core.Products.Colorimeter;

public sealed record ColorimeterSpectrumCurveResult(
    string AlgorithmVersion,
    IReadOnlyList<double> RawChannels,
    IReadOnlyList<double> ReflectanceChannels,
    IReadOnlyList<double> FittedReflectance,
    IReadOnlyList<int> FittedWavelengths,
    IReadOnlyList<double> WhiteBoard,
    string WhiteBoardSource);
