/*
 * Adapts the colorimeter's byte protocol to the generic IProductProtocol interface. Command
 * builders delegate to the static ColorimeterProtocol methods. Parse pushes incoming bytes through
 * one ColorimeterProtocol instance whose receive buffer persists between calls. Each decoded frame
 * becomes a ProductFrameData with string properties, and a device-info frame also yields a
 * ProductProbeResult identity. Reset drops buffered partial data.
 */
using System;
using System.Collections.Generic;

namespace 光泽度Pro.Core.Products.Colorimeter;

public sealed class ColorimeterProtocolAdapter : IProductProtocol
{
    /// <summary>
    /// Holds the receive buffer, so a frame split across two Parse calls is still assembled; Parse
    /// and Reset share it.
    /// </summary>
    private readonly ColorimeterProtocol _protocol = new();

    public byte[] BuildHandshakeCommand()
    {
        return ColorimeterProtocol.BuildReadDeviceInfoCommand();
    }

    public byte[] BuildMeasureCommand(MeasureRequest request)
    {
        var target = request.Target;
        // A "sampleKind" option overrides the request target; only "standard", in any letter case,
        // selects the standard measurement, and every other value, null included, selects a sample
        // measurement.
        if (request.Options.TryGetValue("sampleKind", out var sampleKind))
        {
            target = sampleKind;
        }

        return string.Equals(target, "standard", StringComparison.OrdinalIgnoreCase)
            ? ColorimeterProtocol.BuildStandardMeasureCommand()
            : ColorimeterProtocol.BuildSampleMeasureCommand();
    }

    public byte[] BuildCalibrationCommand(CalibrationRequest request)
    {
        // Mode matching is exact and case-sensitive, so "White" throws.
        return request.Mode switch
        {
            "white" => ColorimeterProtocol.BuildWhiteCalibrationCommand(),
            "black" => ColorimeterProtocol.BuildBlackCalibrationCommand(),
            _ => throw new NotSupportedException($"Unsupported colorimeter calibration mode: {request.Mode}")
        };
    }

    public byte[] BuildSettingsCommand(SettingsRequest request)
    {
        if (request.Payload is not ColorimeterSettingsPayload settings)
        {
            throw new NotSupportedException("Colorimeter settings command requires a ColorimeterSettingsPayload payload.");
        }

        return ColorimeterProtocol.BuildWriteSettingsCommand(settings);
    }

    public ProductParseResult Parse(ReadOnlySpan<byte> data)
    {
        var result = new ProductParseResult();
        // The span is copied into an array for the protocol's list buffer; returned frames may
        // include bytes received by earlier calls.
        var frames = _protocol.ReceiveData(data.ToArray());

        foreach (var frame in frames)
        {
            result.Frames.Add(ToProductFrame(frame));
            // If several device-info frames arrive in one call, the last one sets DeviceIdentity.
            if (frame is ColorimeterDeviceInfoFrame deviceInfo)
            {
                var productTypeName = ResolveProductTypeName(deviceInfo.ProductTypeCode);
                result.DeviceIdentity = new ProductProbeResult(
                    ProductKind.Colorimeter,
                    ProductRegistry.ToKey(ProductKind.Colorimeter),
                    productTypeName,
                    "",
                    光泽度Pro.Core.Services.DeviceTransportKind.UsbSerial,
                    "",
                    productTypeName,
                    90,
                    "C0 device info frame",
                    new Dictionary<string, string>
                    {
                        ["productTypeCode"] = deviceInfo.ProductTypeCode.ToString(),
                        ["protocol"] = "Colorimeter USB"
                    });
            }
        }

        return result;
    }

    public void Reset()
    {
        _protocol.Reset();
    }

    private static string ResolveProductTypeName(int productTypeCode)
    {
        // Codes 10 and 41 both give "BSL-10"; an unlisted positive code such as 60 gives
        // "Colorimeter-60"; 0 or below gives the plain "Colorimeter".
        return productTypeCode switch
        {
            10 or 41 => "BSL-10",
            11 or 42 => "BSL-20",
            12 or 43 => "BSL-30",
            44 => "BSY-10",
            45 => "BSY-20",
            46 => "BSY-30",
            13 or 47 => "BSL-101",
            48 => "BSL-201",
            14 or 49 => "BSL-301",
            50 => "BSY-101",
            51 => "BSY-201",
            52 => "BSY-301",
            > 0 => $"Colorimeter-{productTypeCode}",
            _ => "Colorimeter"
        };
    }

    private static ProductFrameData ToProductFrame(ColorimeterParsedFrame frame)
    {
        var result = new ProductFrameData
        {
            ProductKind = ProductKind.Colorimeter,
            FrameKind = frame.Kind.ToString(),
            Command = frame.Command,
            NativeFrame = frame
        };

        // Values are stored as decimal strings, e.g. a 64-byte frame gives rawLength "64".
        result.Properties["error1"] = frame.Error1.ToString();
        result.Properties["error2"] = frame.Error2.ToString();
        result.Properties["rawLength"] = frame.RawLength.ToString();

        // Only measurement frames add the sample kind and the spectrum channel count.
        if (frame is ColorimeterMeasureFrame measure)
        {
            result.Properties["sampleKind"] = measure.SampleKind.ToString();
            result.Properties["spectrumCount"] = measure.Spectrum.Count.ToString();
        }

        return result;
    }
}
