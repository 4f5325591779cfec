/*
 * Draws a schematic of light passing from a source box through a sample box to a sensor box, with
 * the beam after the sample narrowed and faded according to Value read as a percentage. All three
 * dependency properties are registered with AffectsRender, so changing any of them re-runs
 * OnRender. OnRender positions everything as fractions of the control's size and draws the beams
 * before the boxes so the boxes cover the beam ends. The static helpers turn hex strings into
 * frozen brushes and colors and pick the beam color from the channel name.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace 光泽度Pro;

public sealed class TransmittanceOpticalPathControl : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(TransmittanceOpticalPathControl), VisualPropertyMetadata(0.0));
    public static readonly DependencyProperty ChannelProperty =
        DependencyProperty.Register(nameof(Channel), typeof(string), typeof(TransmittanceOpticalPathControl), VisualPropertyMetadata("visible"));
    public static readonly DependencyProperty HasValueProperty =
        DependencyProperty.Register(nameof(HasValue), typeof(bool), typeof(TransmittanceOpticalPathControl), VisualPropertyMetadata(false));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Channel
    {
        get => (string)GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }

    public bool HasValue
    {
        get => (bool)GetValue(HasValueProperty);
        set => SetValue(HasValueProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var width = ActualWidth;
        var height = ActualHeight;
        // Before layout gives the control a size, nothing is drawn, which also avoids placing
        // shapes at negative positions.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var rect = new System.Windows.Rect(0, 0, width, height);
        drawingContext.DrawRoundedRectangle(BrushFrom("#F8FAFC"), new Pen(BrushFrom("#E2E8F0"), 1), rect, 8, 8);

        var y = height * 0.52;
        var sourceX = width * 0.14;
        var sampleX = width * 0.5;
        var sensorX = width * 0.84;
        var color = ChannelColor(Channel);
        // Value is a percentage mapped to 0.05–1.0; without a value a fixed 0.28 is used so the
        // diagram still shows an output beam.
        var sampleNorm = HasValue ? Math.Clamp(Value / 100.0, 0.05, 1.0) : 0.28;
        // Example: Value 50 gives sampleNorm 0.5, so the incoming beam is 21 thick, and the
        // outgoing beam below is 10.5 thick with opacity 0.28 + 0.31 = 0.59.
        var baseThickness = 12 + sampleNorm * 18;

        // Source and sensor boxes are 56 by 68 and the sample box is 36 by 92, all centred on the
        // beam line; the beam endpoints above and below use the same half-widths of 28 and 18.
        var sourceRect = new System.Windows.Rect(sourceX - 28, y - 34, 56, 68);
        var sampleRect = new System.Windows.Rect(sampleX - 18, y - 46, 36, 92);
        var sensorRect = new System.Windows.Rect(sensorX - 28, y - 34, 56, 68);

        // Beams are drawn first because their round caps reach half the pen width past each
        // endpoint, and the boxes drawn next paint over those caps.
        DrawBeam(drawingContext, new Point(sourceX + 28, y), new Point(sampleX - 18, y), baseThickness, color, 0.72);
        DrawBeam(drawingContext, new Point(sampleX + 18, y), new Point(sensorX - 28, y), baseThickness * sampleNorm, color, HasValue ? 0.28 + sampleNorm * 0.62 : 0.20);

        drawingContext.DrawRoundedRectangle(BrushFrom("#E0F2FE"), new Pen(BrushFrom("#7DD3FC"), 1), sourceRect, 8, 8);
        drawingContext.DrawRoundedRectangle(BrushFrom("#FFFFFF"), new Pen(BrushFrom("#CBD5E1"), 1.2), sampleRect, 7, 7);
        drawingContext.DrawRoundedRectangle(BrushFrom("#EEF2FF"), new Pen(BrushFrom("#A5B4FC"), 1), sensorRect, 8, 8);
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        DrawLabel(drawingContext, "光源", sourceX, height - 24, "#334155", pixelsPerDip);
        DrawLabel(drawingContext, "样品", sampleX, height - 24, "#334155", pixelsPerDip);
        DrawLabel(drawingContext, "传感器", sensorX, height - 24, "#334155", pixelsPerDip);
        // The heading shows the unclamped Value to one decimal place, even though the beam uses
        // the clamped fraction.
        DrawLabel(drawingContext, HasValue ? $"{Value:0.0}%" : "等待测量", width / 2, 22, "#0F172A", pixelsPerDip, 15, FontWeights.Bold);
    }

    /// <summary>
    /// The gradient runs from alpha opacity×255 at the start to opacity×100 at the end, so each
    /// segment fades from left to right; with opacity 0.72 that is 183 down to 72.
    /// </summary>
    private static void DrawBeam(DrawingContext dc, Point start, Point end, double thickness, System.Windows.Media.Color color, double opacity)
    {
        var pen = new Pen(new LinearGradientBrush(
            Color.FromArgb((byte)(opacity * 255), color.R, color.G, color.B),
            Color.FromArgb((byte)(opacity * 100), color.R, color.G, color.B),
            new Point(0, 0),
            new Point(1, 0)), Math.Max(3, thickness))
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        dc.DrawLine(pen, start, end);
    }

    private static void DrawLabel(DrawingContext dc, string text, double centerX, double y, string color, double pixelsPerDip, double size = 12, FontWeight? weight = null)
    {
        // Only the font family of the shared Typeface is used; the weight defaults to SemiBold
        // unless the caller passes one.
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(Typeface.FontFamily, FontStyles.Normal, weight ?? FontWeights.SemiBold, FontStretches.Normal), size, BrushFrom(color), pixelsPerDip);
        // Subtracting half the measured width centres the text on centerX, and y is the top edge
        // of the text.
        dc.DrawText(formatted, new Point(centerX - formatted.Width / 2, y));
    }

    /// <summary>
    /// The match ignores case; null or any other name falls back to the default color.
    /// </summary>
    private static System.Windows.Media.Color ChannelColor(string? channel) => (channel ?? "").ToLowerInvariant() switch
    {
        "infrared" => ColorFrom("#D94841"),
        "ultraviolet" => ColorFrom("#7C5CFF"),
        _ => ColorFrom("#22A06B"),
    };

    private static readonly Typeface Typeface = new("Segoe UI");

    private static System.Windows.Media.SolidColorBrush BrushFrom(string value)
    {
        var brush = new System.Windows.Media.SolidColorBrush(ColorFrom(value));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// ConvertFromString throws on a string it cannot parse; every caller here passes a literal.
    /// </summary>
    private static System.Windows.Media.Color ColorFrom(string value) => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value);

    /// <summary>
    /// AffectsRender makes any change to the property invalidate the visual, so the control
    /// redraws.
    /// </summary>
    private static FrameworkPropertyMetadata VisualPropertyMetadata(object defaultValue) =>
        new(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender);
}
