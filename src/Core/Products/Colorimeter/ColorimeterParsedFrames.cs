using System.Collections.Generic;

namespace 光泽度Pro.Core.Products.Colorimeter;

/// <summary>
/// Common header for parsed colorimeter frames. Callers can switch on Kind to pick the derived
/// record. The three typed subclasses fix Kind themselves, while the ack record takes it from its
/// caller.
/// </summary>
public abstract record ColorimeterParsedFrame(
    ColorimeterFrameKind Kind,
    byte Command,
    int RawLength,
    byte Error1,
    byte Error2);

/// <summary>
/// Kind is fixed to Measure. The sample kind is held both as an enum and as its raw byte. SecondXyz
/// is nullable, so a frame may carry no second reading. Record equality compares Spectrum by list
/// reference, not by its elements.
/// </summary>
public sealed record ColorimeterMeasureFrame(
    byte Command,
    int RawLength,
    byte Error1,
    byte Error2,
    ColorimeterSampleKind SampleKind,
    byte SampleKindCode,
    ColorimeterLightInfo Light,
    IReadOnlyList<double> Spectrum,
    ColorimeterXyz Xyz,
    ColorimeterXyz? SecondXyz)
    : ColorimeterParsedFrame(ColorimeterFrameKind.Measure, Command, RawLength, Error1, Error2);

/// <summary>
/// Each setting is kept as a raw int code rather than mapped to an enum.
/// </summary>
public sealed record ColorimeterDeviceInfoFrame(
    byte Command,
    int RawLength,
    byte Error1,
    byte Error2,
    int ColorSpaceCode,
    int LightTypeCode,
    int ObserverCode,
    int SecondLightTypeCode,
    int SecondObserverCode,
    int DeltaFormulaCode,
    int LanguageCode,
    int ProductTypeCode)
    : ColorimeterParsedFrame(ColorimeterFrameKind.DeviceInfo, Command, RawLength, Error1, Error2);

public sealed record ColorimeterCalibrationValueFrame(
    byte Command,
    int RawLength,
    byte Error1,
    byte Error2,
    ColorimeterXyz Calibration)
    : ColorimeterParsedFrame(ColorimeterFrameKind.CalibrationValue, Command, RawLength, Error1, Error2);

/// <summary>
/// Kind is passed in, so this one record can acknowledge frames of different kinds, each with its
/// own Success flag.
/// </summary>
public sealed record ColorimeterAckFrame(
    ColorimeterFrameKind Kind,
    byte Command,
    int RawLength,
    byte Error1,
    byte Error2,
    bool Success)
    : ColorimeterParsedFrame(Kind, Command, RawLength, Error1, Error2);
