/*
 * Turns colorimeter parse results into callbacks supplied by the owner. A result with no frames
 * only logs the raw bytes. Every colorimeter frame is logged and passed to the frame callback, and
 * a device-info frame also publishes a model name. The handler keeps no state of its own.
 */
using System;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;

namespace 光泽度Pro.Core.Services;

public sealed class ColorimeterRuntimeFrameHandler : IProductRuntimeFrameHandler
{
    private readonly Action<ColorimeterParsedFrame> _publishFrame;
    private readonly Action<string, string> _publishModel;
    private readonly Action<string> _log;

    public ColorimeterRuntimeFrameHandler(
        Action<ColorimeterParsedFrame> publishFrame,
        Action<string, string> publishModel,
        Action<string> log)
    {
        _publishFrame = publishFrame;
        _publishModel = publishModel;
        _log = log;
    }

    public ProductKind Kind => ProductKind.Colorimeter;

    public void Handle(ProductParseResult parseResult, byte[] rawBuffer)
    {
        // A parse can return zero frames, for example when bytes are incomplete, so the raw buffer
        // is logged as hex for diagnosis.
        if (parseResult.Frames.Count == 0)
        {
            _log($"Colorimeter RX buffered/no-frame: {BitConverter.ToString(rawBuffer)}");
            return;
        }

        foreach (ProductFrameData frame in parseResult.Frames)
        {
            // Frames of other products are logged and skipped so the loop can still publish later
            // frames.
            if (frame.NativeFrame is not ColorimeterParsedFrame colorimeterFrame)
            {
                _log($"Colorimeter RX product frame skipped kind={frame.FrameKind} cmd=0x{frame.Command:X2}");
                continue;
            }

            _log($"Colorimeter RX frame {colorimeterFrame.Kind} cmd=0x{colorimeterFrame.Command:X2} len={colorimeterFrame.RawLength}");
            _publishFrame(colorimeterFrame);

            if (colorimeterFrame is ColorimeterDeviceInfoFrame deviceInfo)
            {
                // The parsed identity's model name wins. Without one, a device-info frame with
                // ProductTypeCode 5 publishes "Colorimeter-5". The second argument is always
                // passed as an empty string.
                string modelName = parseResult.DeviceIdentity?.ModelName ?? $"Colorimeter-{deviceInfo.ProductTypeCode}";
                _publishModel(modelName, "");
            }
        }
    }

    /// <summary>
    /// There is no per-connection state, so there is nothing to clear.
    /// </summary>
    public void Reset()
    {
    }
}
