/*
 * Draws three horizontal bias bars, one each for the L, a and b differences, centered on zero and
 * scaled to one shared range, with a shaded band marking the tolerance. Every dependency property
 * registers through VisualPropertyMetadata, so setting any of them invalidates layout and
 * rendering, and the whole plot is redrawn in OnRender. OnRender computes the range and the
 * pass/fail state once and hands them to DrawBiasBar for each axis, so all three bars share one
 * scale and one marker color. While HasDifference is false, the bars show hollow center markers
 * and a waiting message instead of values.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace 光泽度Pro
{
    /// <summary>
    /// Draws everything itself in OnRender with no child elements, and takes its size only from
    /// MeasureOverride.
    /// </summary>
    public sealed class ColorimeterLabAbPlotControl : FrameworkElement
    {
        /// <summary>
        /// Tolerance defaults to 1 and the three deltas default to 0, so a fresh control renders as
        /// inside tolerance.
        /// </summary>
        public static readonly DependencyProperty DeltaAProperty = DependencyProperty.Register(
            nameof(DeltaA), typeof(double), typeof(ColorimeterLabAbPlotControl), VisualPropertyMetadata(0d));
        public static readonly DependencyProperty DeltaBProperty = DependencyProperty.Register(
            nameof(DeltaB), typeof(double), typeof(ColorimeterLabAbPlotControl), VisualPropertyMetadata(0d));
        public static readonly DependencyProperty DeltaLProperty = DependencyProperty.Register(
            nameof(DeltaL), typeof(double), typeof(ColorimeterLabAbPlotControl), VisualPropertyMetadata(0d));
        public static readonly DependencyProperty ToleranceProperty = DependencyProperty.Register(
            nameof(Tolerance), typeof(double), typeof(ColorimeterLabAbPlotControl), VisualPropertyMetadata(1d));
        /// <summary>
        /// This flag decides whether markers, values and status text are drawn, but the deltas
        /// still feed ResolveRange and so still affect the width of the tolerance band.
        /// </summary>
        public static readonly DependencyProperty HasDifferenceProperty = DependencyProperty.Register(
            nameof(HasDifference), typeof(bool), typeof(ColorimeterLabAbPlotControl), VisualPropertyMetadata(false));

        /// <summary>
        /// Only this typeface's font family is used, because CreateText builds a new Typeface for
        /// each call with the requested weight.
        /// </summary>
        private static readonly Typeface LabelTypeface = new("Segoe UI");
        private static readonly Brush AxisBrush = BrushFrom("#334155");
        private static readonly Brush MutedBrush = BrushFrom("#64748B");
        private static readonly Brush SurfaceBrush = BrushFrom("#F8FAFC");
        private static readonly Brush PanelBrush = BrushFrom("#FFFFFF");
        private static readonly Brush GridBrush = BrushFrom("#CBD5E1");
        /// <summary>
        /// The 0.86 opacity lets the axis gradient show faintly through the tolerance band drawn
        /// over it.
        /// </summary>
        private static readonly Brush ToleranceBrush = BrushFrom("#DCFCE7", 0.86);
        private static readonly Brush PassBrush = BrushFrom("#2563EB");
        private static readonly Brush FailBrush = BrushFrom("#DC2626");

        public double DeltaA
        {
            get => (double)GetValue(DeltaAProperty);
            set => SetValue(DeltaAProperty, value);
        }

        public double DeltaB
        {
            get => (double)GetValue(DeltaBProperty);
            set => SetValue(DeltaBProperty, value);
        }

        public double DeltaL
        {
            get => (double)GetValue(DeltaLProperty);
            set => SetValue(DeltaLProperty, value);
        }

        public double Tolerance
        {
            get => (double)GetValue(ToleranceProperty);
            set => SetValue(ToleranceProperty, value);
        }

        public bool HasDifference
        {
            get => (bool)GetValue(HasDifferenceProperty);
            set => SetValue(HasDifferenceProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Height is fixed at 280, and width follows the available space with a floor of 300;
            // an unconstrained width becomes 420, and an offered 250 becomes 300.
            double width = double.IsInfinity(availableSize.Width) ? 420 : availableSize.Width;
            return new Size(Math.Max(300, width), 280);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
            // When the arranged size is under 10 px in either direction, nothing is drawn.
            if (bounds.Width < 10 || bounds.Height < 10)
            {
                return;
            }

            drawingContext.DrawRoundedRectangle(SurfaceBrush, new Pen(GridBrush, 1), bounds, 12, 12);
            DrawText(drawingContext, "Lab 偏色取向", bounds.Left + 18, bounds.Top + 16, 13, AxisBrush, FontWeights.Bold);
            DrawText(drawingContext, "三轴相对标准样的偏移，中心为 0", bounds.Left + 18, bounds.Top + 39, 11, MutedBrush);

            // The range is computed once, so all three bars use the same units per pixel.
            double range = ResolveRange();
            double left = bounds.Left + 78;
            double right = bounds.Right - 72;
            // At the minimum measured width of 300, the bar spans 300 − 72 − 78 = 150 px; the 120
            // floor matters only when the control is arranged narrower than its margins.
            double width = Math.Max(120, right - left);
            double topY = bounds.Top + 86;
            // Bar centers fall 86, 152 and 218 px from the top.
            double spacing = 66;
            // Pass/fail is judged on the combined distance of all three deltas, so every marker
            // gets the same color even when one axis alone is small.
            bool outsideTolerance = IsOutsideTolerance();
            Brush statusBrush = outsideTolerance ? FailBrush : PassBrush;
            DrawBiasBar(drawingContext, "L", "更暗", "更亮", DeltaL, range, left, topY, width, BrushFrom("#111827"), BrushFrom("#F8FAFC"), statusBrush);
            DrawBiasBar(drawingContext, "a", "偏绿", "偏红", DeltaA, range, left, topY + spacing, width, BrushFrom("#16A34A"), BrushFrom("#DC2626"), statusBrush);
            DrawBiasBar(drawingContext, "b", "偏蓝", "偏黄", DeltaB, range, left, topY + spacing * 2, width, BrushFrom("#2563EB"), BrushFrom("#D97706"), statusBrush);

            // Without a difference, the bars above are still drawn with hollow markers, and only
            // the numeric summary is replaced.
            if (!HasDifference)
            {
                DrawCenteredText(drawingContext, "等待标准样和样品", bounds.Left + bounds.Width / 2, bounds.Bottom - 30, 12, MutedBrush, FontWeights.SemiBold);
                return;
            }

            string status = outsideTolerance ? "超出容差" : "位于容差内";
            DrawText(drawingContext, $"ΔL={DeltaL:0.###}  Δa={DeltaA:0.###}  Δb={DeltaB:0.###}", bounds.Left + 18, bounds.Bottom - 40, 12, AxisBrush, FontWeights.Bold);
            // Tolerance gets the same 0.1 floor as in IsOutsideTolerance, so the shown value is
            // the one tested; a Tolerance of 0 displays as ±0.1.
            DrawText(drawingContext, $"{status}，当前容差 ±{Math.Max(Tolerance, 0.1):0.###}", bounds.Left + 18, bounds.Bottom - 20, 11, statusBrush, FontWeights.SemiBold);
        }

        private void DrawBiasBar(
            DrawingContext drawingContext,
            string axis,
            string negativeLabel,
            string positiveLabel,
            double value,
            double range,
            double left,
            double centerY,
            double width,
            Brush negativeBrush,
            Brush positiveBrush,
            Brush markerBrush)
        {
            double center = left + width / 2;
            DrawText(drawingContext, axis, left - 48, centerY - 13, 18, AxisBrush, FontWeights.Black);
            DrawText(drawingContext, negativeLabel, left - 2, centerY - 31, 11, negativeBrush, FontWeights.SemiBold);
            // The positive label starts 34 px before the bar's right end, so longer text runs past
            // it.
            DrawText(drawingContext, positiveLabel, left + width - 34, centerY - 31, 11, positiveBrush, FontWeights.SemiBold);

            drawingContext.DrawRoundedRectangle(BrushFrom("#E2E8F0"), null, new Rect(left, centerY - 8, width, 16), 8, 8);
            drawingContext.DrawRoundedRectangle(CreateHorizontalBrush(negativeBrush, positiveBrush), null, new Rect(left, centerY - 7, width, 14), 7, 7);
            // The band's half-width is tolerance/range of half the bar; with tolerance 1, range 4
            // and width 150, that is 0.25 × 75 = 18.75 px each side. ResolveRange keeps range at
            // least twice the floored tolerance, so the ratio stays at or below 0.5.
            double toleranceWidth = Math.Clamp(Math.Max(Tolerance, 0.1) / range, 0, 1) * width / 2;
            drawingContext.DrawRoundedRectangle(ToleranceBrush, null, new Rect(center - toleranceWidth, centerY - 14, toleranceWidth * 2, 28), 8, 8);

            var gridPen = new Pen(GridBrush, 1);
            // Five ticks at quarter widths mark −range, −range/2, 0, +range/2 and +range.
            for (int index = -2; index <= 2; index++)
            {
                double gridX = center + index * width / 4;
                drawingContext.DrawLine(gridPen, new Point(gridX, centerY - 18), new Point(gridX, centerY + 18));
            }

            var centerPen = new Pen(AxisBrush, 2);
            drawingContext.DrawLine(centerPen, new Point(center, centerY - 24), new Point(center, centerY + 24));
            DrawCenteredText(drawingContext, "0", center, centerY + 22, 10, MutedBrush, FontWeights.SemiBold);

            // Without a difference, a hollow circle sits at zero and no value marker is drawn.
            if (!HasDifference)
            {
                drawingContext.DrawEllipse(PanelBrush, new Pen(GridBrush, 2), new Point(center, centerY), 7, 7);
                return;
            }

            // With value −2, range 4 and width 150, the marker sits 2/4 × 75 = 37.5 px left of
            // center. Range is never below 4, so the division is defined, and it covers every
            // delta, so the clamp leaves values from OnRender unchanged.
            double markerX = center + Math.Clamp(value, -range, range) / range * width / 2;
            // The fill always spans from center toward the marker, keeping the rectangle width
            // non-negative on either side.
            Rect fill = markerX < center
                ? new Rect(markerX, centerY - 5, center - markerX, 10)
                : new Rect(center, centerY - 5, markerX - center, 10);
            drawingContext.DrawRoundedRectangle(BrushFrom("#FFFFFF", 0.64), null, fill, 5, 5);
            drawingContext.DrawEllipse(markerBrush, new Pen(Brushes.White, 3), new Point(markerX, centerY), 10, 10);
            DrawCenteredText(drawingContext, value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture), markerX, centerY + 21, 11, AxisBrush, FontWeights.Bold);
        }

        private double ResolveRange()
        {
            // Takes the largest of 4, |ΔA|, |ΔB|, |ΔL| and twice the floored tolerance; ΔA = −5.2
            // with tolerance 1 gives 5.2, and small deltas with tolerance 3 give 6.
            return Math.Max(4, Math.Max(Math.Max(Math.Abs(DeltaA), Math.Abs(DeltaB)), Math.Max(Math.Abs(DeltaL), Math.Max(Tolerance, 0.1) * 2)));
        }

        private bool IsOutsideTolerance()
        {
            // Compares Euclidean distance with the floored tolerance; ΔL = 1, Δa = 2, Δb = 2 gives
            // 3, which is outside a tolerance of 1. A distance exactly equal to the tolerance
            // counts as inside.
            return Math.Sqrt(DeltaL * DeltaL + DeltaA * DeltaA + DeltaB * DeltaB) > Math.Max(Tolerance, 0.1);
        }

        private static FrameworkPropertyMetadata VisualPropertyMetadata(object defaultValue)
        {
            return new FrameworkPropertyMetadata(
                defaultValue,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure);
        }

        private static void DrawText(
            DrawingContext drawingContext,
            string text,
            double x,
            double y,
            double size,
            Brush brush,
            FontWeight? weight = null)
        {
            drawingContext.DrawText(CreateText(text, size, brush, weight), new Point(x, y));
        }

        private static void DrawCenteredText(
            DrawingContext drawingContext,
            string text,
            double centerX,
            double y,
            double size,
            Brush brush,
            FontWeight? weight = null)
        {
            var formatted = CreateText(text, size, brush, weight);
            // Only horizontal position is centered, by subtracting half the measured text width; y
            // remains the top edge.
            drawingContext.DrawText(formatted, new Point(centerX - formatted.Width / 2, y));
        }

        private static FormattedText CreateText(string text, double size, Brush brush, FontWeight? weight)
        {
            // Pixels-per-dip is fixed at 1 rather than read from the display.
            return new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(LabelTypeface.FontFamily, FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal),
                size,
                brush,
                1);
        }

        private static Brush CreateHorizontalBrush(Brush negativeBrush, Brush positiveBrush)
        {
            // Both arguments must be SolidColorBrush, since their colors are read through a cast;
            // the callers here pass brushes from BrushFrom.
            var negative = ((SolidColorBrush)negativeBrush).Color;
            var positive = ((SolidColorBrush)positiveBrush).Color;
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            brush.GradientStops.Add(new GradientStop(negative, 0));
            // The light middle stop at 0.5 falls at the zero line, because start and end points
            // are relative to the bar's own width.
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(241, 245, 249), 0.5));
            brush.GradientStops.Add(new GradientStop(positive, 1));
            brush.Opacity = 0.76;
            // Freezing makes the brush immutable, so WPF needs no change tracking for it and it
            // can be shared freely.
            brush.Freeze();
            return brush;
        }

        private static Brush BrushFrom(string color, double opacity = 1)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            // Opacity is set on the brush rather than on the color's alpha channel.
            brush.Opacity = opacity;
            brush.Freeze();
            return brush;
        }
    }
}
