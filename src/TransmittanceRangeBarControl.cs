/*
 * Draws a horizontal 0–100% scale with an optional tolerance band around StandardValue and an
 * optional pointer marking Value. All five dependency properties use AffectsRender, so any change
 * triggers OnRender. OnRender draws the track and end labels first, then the band, then the
 * pointer and its label, so later layers paint over earlier ones. HasStandard and HasValue
 * independently switch the band and the pointer on or off. Brushes and text are built fresh on
 * each render through the static helpers.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace 光泽度Pro;

public sealed class TransmittanceRangeBarControl : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(TransmittanceRangeBarControl), VisualPropertyMetadata(0.0));
    public static readonly DependencyProperty HasValueProperty =
        DependencyProperty.Register(nameof(HasValue), typeof(bool), typeof(TransmittanceRangeBarControl), VisualPropertyMetadata(false));
    public static readonly DependencyProperty StandardValueProperty =
        DependencyProperty.Register(nameof(StandardValue), typeof(double), typeof(TransmittanceRangeBarControl), VisualPropertyMetadata(0.0));
    public static readonly DependencyProperty ToleranceProperty =
        DependencyProperty.Register(nameof(Tolerance), typeof(double), typeof(TransmittanceRangeBarControl), VisualPropertyMetadata(0.0));
    public static readonly DependencyProperty HasStandardProperty =
        DependencyProperty.Register(nameof(HasStandard), typeof(bool), typeof(TransmittanceRangeBarControl), VisualPropertyMetadata(false));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool HasValue
    {
        get => (bool)GetValue(HasValueProperty);
        set => SetValue(HasValueProperty, value);
    }

    public double StandardValue
    {
        get => (double)GetValue(StandardValueProperty);
        set => SetValue(StandardValueProperty, value);
    }

    public double Tolerance
    {
        get => (double)GetValue(ToleranceProperty);
        set => SetValue(ToleranceProperty, value);
    }

    public bool HasStandard
    {
        get => (bool)GetValue(HasStandardProperty);
        set => SetValue(HasStandardProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = ActualWidth;
        var height = ActualHeight;
        // A control with zero or negative size draws nothing.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // The bar top is at least 26 so the end labels drawn at y = 4 fit above it; a height of
        // 100 puts it at 42.
        var barY = Math.Max(26, height * 0.42);
        var barHeight = 16.0;
        // An 18-pixel margin is kept on each side; a control narrower than 36 still gets a 1-wide
        // bar.
        var barRect = new System.Windows.Rect(18, barY, Math.Max(1, width - 36), barHeight);
        dc.DrawRoundedRectangle(BrushFrom("#E2E8F0"), null, barRect, 8, 8);
        dc.DrawText(CreateText("0%", 11, "#64748B"), new Point(barRect.Left, 4));
        var maxText = CreateText("100%", 11, "#64748B");
        dc.DrawText(maxText, new Point(barRect.Right - maxText.Width, 4));

        if (HasStandard)
        {
            // Example: StandardValue 95 and Tolerance 10 give 85 to 100 after clamping, so on a
            // 200-wide bar the band spans x = 188 to 218.
            var minValue = Math.Clamp(StandardValue - Tolerance, 0, 100);
            var maxValue = Math.Clamp(StandardValue + Tolerance, 0, 100);
            var minX = barRect.Left + barRect.Width * minValue / 100.0;
            var maxX = barRect.Left + barRect.Width * maxValue / 100.0;
            // A band at least 2 wide keeps a zero tolerance visible as a thin mark.
            var bandRect = new System.Windows.Rect(minX, barRect.Top, Math.Max(2, maxX - minX), barRect.Height);
            dc.DrawRoundedRectangle(BrushFrom("#BBF7D0"), null, bandRect, 8, 8);
        }

        if (HasValue)
        {
            // Clamping keeps the pointer on the bar for values outside 0–100, while the label
            // below still prints the raw value.
            var x = barRect.Left + barRect.Width * Math.Clamp(Value, 0, 100) / 100.0;
            var pointerPen = new Pen(BrushFrom("#0F172A"), 2);
            dc.DrawLine(pointerPen, new Point(x, barRect.Top - 8), new Point(x, barRect.Bottom + 8));
            // The filled triangle has its tip 12 above the bar and its base 2 above, centred on
            // the pointer line; freezing it after building finalises the geometry before drawing.
            var triangle = new StreamGeometry();
            using (var context = triangle.Open())
            {
                context.BeginFigure(new Point(x, barRect.Top - 12), true, true);
                context.LineTo(new Point(x - 6, barRect.Top - 2), true, false);
                context.LineTo(new Point(x + 6, barRect.Top - 2), true, false);
            }
            triangle.Freeze();
            dc.DrawGeometry(BrushFrom("#0F172A"), null, triangle);
            var valueText = CreateText($"{Value:0.0}%", 12, "#0F172A", FontWeights.Bold);
            // The label is centred under the pointer but kept inside the control; Math.Max(0, …)
            // stops the upper bound dropping below the lower bound, which Math.Clamp would reject,
            // when the text is wider than the control.
            dc.DrawText(valueText, new Point(Math.Clamp(x - valueText.Width / 2, 0, Math.Max(0, width - valueText.Width)), barRect.Bottom + 10));
        }
    }

    /// <summary>
    /// Passes 1.0 as pixels-per-dip instead of querying the display DPI.
    /// </summary>
    private static FormattedText CreateText(string text, double size, string color, FontWeight? weight = null)
    {
        return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(Typeface.FontFamily, FontStyles.Normal, weight ?? FontWeights.SemiBold, FontStretches.Normal), size, BrushFrom(color), 1.0);
    }

    private static readonly Typeface Typeface = new("Segoe UI");

    /// <summary>
    /// Each call parses the hex string and freezes the new brush, which makes it unmodifiable so
    /// WPF does not track it for changes.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush BrushFrom(string value)
    {
        var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
        brush.Freeze();
        return brush;
    }

    private static FrameworkPropertyMetadata VisualPropertyMetadata(object defaultValue) =>
        new(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender);
}
