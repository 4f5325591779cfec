/*
 * Draws a gauge as two stroked circular arcs: a full track and, over it, a value arc. The value
 * arc's sweep is the track's sweep scaled by the value's share of Maximum. Setting Value does not
 * redraw directly; OnValueChanged animates the private AnimatedValue toward it, and since that
 * property affects rendering, each animation tick re-runs OnRender. OnRender fits the radius to
 * the control's size and passes each arc to DrawArc, which builds the path through
 * CreateArcGeometry and PointOnCircle.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace 光泽度Pro
{
    public class GlossArcGauge : FrameworkElement
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value),
                typeof(double),
                typeof(GlossArcGauge),
                new FrameworkPropertyMetadata(0d, OnValueChanged));

        /// <summary>
        /// The animated copy of Value that OnRender actually reads; AffectsRender makes every
        /// animated change trigger a redraw.
        /// </summary>
        private static readonly DependencyProperty AnimatedValueProperty =
            DependencyProperty.Register(
                nameof(AnimatedValue),
                typeof(double),
                typeof(GlossArcGauge),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(
                nameof(Maximum),
                typeof(double),
                typeof(GlossArcGauge),
                new FrameworkPropertyMetadata(1000d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register(
                nameof(Stroke),
                typeof(Brush),
                typeof(GlossArcGauge),
                new FrameworkPropertyMetadata(
                    new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8)),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TrackStrokeProperty =
            DependencyProperty.Register(
                nameof(TrackStroke),
                typeof(Brush),
                typeof(GlossArcGauge),
                new FrameworkPropertyMetadata(
                    new SolidColorBrush(Color.FromRgb(0xE0, 0xF2, 0xFE)),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(
                nameof(StrokeThickness),
                typeof(double),
                typeof(GlossArcGauge),
                new FrameworkPropertyMetadata(18d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Angles are in degrees, measured clockwise from the positive x axis because screen y
        /// grows downward. With the defaults 205 and 130, the arc runs from 205° to 335° through
        /// the top at 270°, bowing upward above the centre.
        /// </summary>
        public static readonly DependencyProperty StartAngleProperty =
            DependencyProperty.Register(
                nameof(StartAngle),
                typeof(double),
                typeof(GlossArcGauge),
                new FrameworkPropertyMetadata(205d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SweepAngleProperty =
            DependencyProperty.Register(
                nameof(SweepAngle),
                typeof(double),
                typeof(GlossArcGauge),
                new FrameworkPropertyMetadata(130d, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private double AnimatedValue
        {
            get => (double)GetValue(AnimatedValueProperty);
            set => SetValue(AnimatedValueProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public Brush? Stroke
        {
            get => (Brush?)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public Brush? TrackStroke
        {
            get => (Brush?)GetValue(TrackStrokeProperty);
            set => SetValue(TrackStrokeProperty, value);
        }

        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public double StartAngle
        {
            get => (double)GetValue(StartAngleProperty);
            set => SetValue(StartAngleProperty, value);
        }

        public double SweepAngle
        {
            get => (double)GetValue(SweepAngleProperty);
            set => SetValue(SweepAngleProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Nothing is drawn for a zero-size control, a non-positive Maximum or a non-positive
            // stroke.
            if (ActualWidth <= 0 || ActualHeight <= 0 || Maximum <= 0 || StrokeThickness <= 0)
            {
                return;
            }

            // The stroke is capped at half the smaller side. The radius is the largest that keeps
            // half a stroke clear of the left, right and top edges, with the centre half a stroke
            // above the bottom. Example: 200×120 with thickness 18 gives radius min(91, 102) = 91
            // and centre (100, 111).
            var thickness = Math.Min(StrokeThickness, Math.Min(ActualWidth, ActualHeight) / 2);
            var radius = Math.Max(0, Math.Min((ActualWidth - thickness) / 2, ActualHeight - thickness));

            if (radius <= 0)
            {
                return;
            }

            var center = new Point(ActualWidth / 2, ActualHeight - thickness / 2);
            DrawArc(drawingContext, TrackStroke, thickness, StartAngle, SweepAngle, center, radius);

            // Clamping keeps values above Maximum at a full sweep and negative values empty; e.g.
            // 500 of 1000 draws 65° of the default 130°.
            var normalizedValue = Math.Clamp(AnimatedValue / Maximum, 0d, 1d);
            if (normalizedValue > 0)
            {
                DrawArc(drawingContext, Stroke, thickness, StartAngle, SweepAngle * normalizedValue, center, radius);
            }
        }

        private static void OnValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is not GlossArcGauge gauge)
            {
                return;
            }

            var targetValue = e.NewValue is double newValue ? newValue : 0d;
            var currentValue = gauge.AnimatedValue;

            // Before the control is loaded the value is applied at once, so the first render shows
            // it without animating up from 0.
            if (!gauge.IsLoaded)
            {
                gauge.AnimatedValue = targetValue;
                return;
            }

            // Starts from the current, possibly mid-animation, value. SnapshotAndReplace replaces
            // any running animation from that snapshot, so rapid updates continue without jumping.
            // HoldEnd keeps the target once the 420 ms end.
            var animation = new DoubleAnimation(currentValue, targetValue, TimeSpan.FromMilliseconds(420))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };

            gauge.BeginAnimation(AnimatedValueProperty, animation, HandoffBehavior.SnapshotAndReplace);
        }

        private static void DrawArc(
            DrawingContext drawingContext,
            Brush? brush,
            double thickness,
            double startAngle,
            double sweepAngle,
            Point center,
            double radius)
        {
            // A missing brush or a sweep under 0.01° draws nothing, so a near-zero arc does not
            // leave a lone round-cap dot.
            if (brush is null || Math.Abs(sweepAngle) < 0.01)
            {
                return;
            }

            var pen = new Pen(brush, thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };

            drawingContext.DrawGeometry(null, pen, CreateArcGeometry(center, radius, startAngle, sweepAngle));
        }

        private static Geometry CreateArcGeometry(Point center, double radius, double startAngle, double sweepAngle)
        {
            var startPoint = PointOnCircle(center, radius, startAngle);
            var endPoint = PointOnCircle(center, radius, startAngle + sweepAngle);
            var geometry = new StreamGeometry();

            using (var context = geometry.Open())
            {
                context.BeginFigure(startPoint, false, false);
                // The large-arc flag is needed past 180°, because two endpoints alone fit both a
                // short and a long arc. The sweep's sign picks the direction, matching
                // PointOnCircle's clockwise angles.
                context.ArcTo(
                    endPoint,
                    new Size(radius, radius),
                    0,
                    Math.Abs(sweepAngle) > 180,
                    sweepAngle >= 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                    true,
                    false);
            }

            // Freezing makes the geometry immutable, so WPF need not track changes to it.
            geometry.Freeze();
            return geometry;
        }

        private static Point PointOnCircle(Point center, double radius, double angleDegrees)
        {
            // Example: 270° gives (cx, cy − r), the top of the circle, since sin is −1 and y
            // points down.
            var radians = angleDegrees * Math.PI / 180;
            return new Point(
                center.X + radius * Math.Cos(radians),
                center.Y + radius * Math.Sin(radians));
        }
    }
}
