/*
 * Draws up to three numeric series as shaded lines with dots over a pseudo-3D plot panel, with a
 * value grid, index labels and a horizontal viewport that can be zoomed and panned. On each render
 * or interaction, GetChartData rebuilds lists from the bound properties and pads the labels to the
 * longest list. EnsureViewport then reconciles the shared view state with that count before
 * anything is drawn or moved. The view state is _viewStart and _viewEnd, measured in fractional
 * index units, plus _viewportDataCount, which marks the data count the view was fitted to. The
 * host drives ZoomAt and the BeginPan, PanTo and EndPan sequence from its mouse events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace 光泽度Pro
{
    /// <summary>
    /// Index i of every value list and of the label list maps to domain position i, and the
    /// viewport selects which slice of that domain spans the plot width.
    /// </summary>
    public sealed class TrendChartControl : FrameworkElement
    {
        /// <summary>
        /// Changing this list, or any of the other three list properties, clears _viewportDataCount
        /// through ResetViewport, so the next render refits the view to the full data. Items that
        /// are not finite doubles keep their slot but are not drawn.
        /// </summary>
        public static readonly DependencyProperty Values20Property = DependencyProperty.Register(
            nameof(Values20),
            typeof(IEnumerable),
            typeof(TrendChartControl),
            VisualPropertyMetadata(null, ResetViewport));

        public static readonly DependencyProperty Values60Property = DependencyProperty.Register(
            nameof(Values60),
            typeof(IEnumerable),
            typeof(TrendChartControl),
            VisualPropertyMetadata(null, ResetViewport));

        public static readonly DependencyProperty Values85Property = DependencyProperty.Register(
            nameof(Values85),
            typeof(IEnumerable),
            typeof(TrendChartControl),
            VisualPropertyMetadata(null, ResetViewport));

        /// <summary>
        /// When there are fewer labels than the longest value list, GetChartData fills the gap with
        /// 1-based index numbers.
        /// </summary>
        public static readonly DependencyProperty LabelsProperty = DependencyProperty.Register(
            nameof(Labels),
            typeof(IEnumerable),
            typeof(TrendChartControl),
            VisualPropertyMetadata(null, ResetViewport));

        /// <summary>
        /// The axis bounds only trigger a redraw and leave the viewport alone; values outside the
        /// bounds are drawn pinned to the top or bottom edge.
        /// </summary>
        public static readonly DependencyProperty YAxisMinimumProperty = DependencyProperty.Register(
            nameof(YAxisMinimum),
            typeof(double),
            typeof(TrendChartControl),
            VisualPropertyMetadata(0d));

        public static readonly DependencyProperty YAxisMaximumProperty = DependencyProperty.Register(
            nameof(YAxisMaximum),
            typeof(double),
            typeof(TrendChartControl),
            VisualPropertyMetadata(100d));

        /// <summary>
        /// The Show flags only decide what is drawn; a hidden series still counts toward the data
        /// length that sets the viewport domain.
        /// </summary>
        public static readonly DependencyProperty Show20Property = DependencyProperty.Register(
            nameof(Show20),
            typeof(bool),
            typeof(TrendChartControl),
            VisualPropertyMetadata(true));

        public static readonly DependencyProperty Show60Property = DependencyProperty.Register(
            nameof(Show60),
            typeof(bool),
            typeof(TrendChartControl),
            VisualPropertyMetadata(true));

        public static readonly DependencyProperty Show85Property = DependencyProperty.Register(
            nameof(Show85),
            typeof(bool),
            typeof(TrendChartControl),
            VisualPropertyMetadata(true));

        /// <summary>
        /// Zooming in stops when two points are visible, which is a domain range of 1.
        /// </summary>
        private const double MinimumVisiblePoints = 2d;
        /// <summary>
        /// The pens and brushes are frozen at creation, so every instance can share them and they
        /// cannot be modified afterwards.
        /// </summary>
        private static readonly Typeface LabelTypeface = new("Segoe UI");
        private static readonly Pen GridPen = CreatePen("#DDE7F3", 1d, 0.78);
        private static readonly Pen BackGridPen = CreatePen("#EAF0F8", 1d, 0.58);
        private static readonly Pen AxisPen = CreatePen("#B6C5D8", 1.2, 0.95);
        private static readonly Brush LabelBrush = BrushFrom("#64748B");
        private static readonly Brush PlotBackground = CreateLinearBrush("#F8FBFF", "#ECF4FF", new Point(0, 0), new Point(1, 1), 1d);
        private static readonly Brush FloorBrush = CreateBrush("#DBEAFE", 0.55);
        private static readonly Brush SideBrush = CreateBrush("#BFDBFE", 0.32);
        private static readonly Brush ShineBrush = CreateLinearBrush("#FFFFFF", "#FFFFFF", new Point(0, 0), new Point(0, 1), 0.34, 0d);
        /// <summary>
        /// _viewStart and _viewEnd are the visible domain bounds in index units, and they may be
        /// fractional after zooming or panning. The default of 0 to 1 is also what EnsureViewport
        /// uses when there are fewer than two points.
        /// </summary>
        private double _viewStart;
        private double _viewEnd = 1d;
        /// <summary>
        /// This holds the data count the viewport was last fitted to; -1 never matches a real
        /// count, so it forces a refit to the full range.
        /// </summary>
        private int _viewportDataCount = -1;
        /// <summary>
        /// This is non-null only between BeginPan and EndPan. PanTo measures each drag step from
        /// this point.
        /// </summary>
        private Point? _lastPanPoint;

        public IEnumerable? Values20
        {
            get => (IEnumerable?)GetValue(Values20Property);
            set => SetValue(Values20Property, value);
        }

        public IEnumerable? Values60
        {
            get => (IEnumerable?)GetValue(Values60Property);
            set => SetValue(Values60Property, value);
        }

        public IEnumerable? Values85
        {
            get => (IEnumerable?)GetValue(Values85Property);
            set => SetValue(Values85Property, value);
        }

        public IEnumerable? Labels
        {
            get => (IEnumerable?)GetValue(LabelsProperty);
            set => SetValue(LabelsProperty, value);
        }

        public double YAxisMinimum
        {
            get => (double)GetValue(YAxisMinimumProperty);
            set => SetValue(YAxisMinimumProperty, value);
        }

        public double YAxisMaximum
        {
            get => (double)GetValue(YAxisMaximumProperty);
            set => SetValue(YAxisMaximumProperty, value);
        }

        public bool Show20
        {
            get => (bool)GetValue(Show20Property);
            set => SetValue(Show20Property, value);
        }

        public bool Show60
        {
            get => (bool)GetValue(Show60Property);
            set => SetValue(Show60Property, value);
        }

        public bool Show85
        {
            get => (bool)GetValue(Show85Property);
            set => SetValue(Show85Property, value);
        }

        public bool IsPanning => _lastPanPoint.HasValue;

        /// <summary>
        /// Reading this property can change state, because it rebuilds the data and runs
        /// EnsureViewport, which may refit or clamp the view.
        /// </summary>
        public (double Start, double End) Viewport
        {
            get
            {
                var chartData = GetChartData();
                EnsureViewport(chartData.Count);
                return (_viewStart, _viewEnd);
            }
        }

        /// <summary>
        /// Drawing order sets the layering: the panel shell goes behind the grid, and the series
        /// sit on top.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var width = ActualWidth;
            var height = ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var chartData = GetChartData();
            EnsureViewport(chartData.Count);
            var plot = GetPlotArea(width, height);
            // A transparent fill over the whole control makes the margins hit-testable, so mouse
            // events reach the element outside the plot rectangle as well.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            DrawPlotShell(drawingContext, plot);
            DrawGridAndAxes(drawingContext, plot, chartData.Labels);
            DrawSeries(drawingContext, plot, chartData);
        }

        public Rect GetPlotArea()
        {
            return GetPlotArea(ActualWidth, ActualHeight);
        }

        /// <summary>
        /// A positive wheel delta shrinks the visible range by 0.78; zero or a negative delta
        /// widens it by 1.28. The domain position under the pointer stays at the same screen x.
        /// Example: with 11 points, a view of 0 to 10 and the pointer at mid-plot, pointerDomain is
        /// 5 and newRange is 7.8, so the view becomes 1.1 to 8.9.
        /// </summary>
        public void ZoomAt(Point point, int wheelDelta)
        {
            var chartData = GetChartData();
            EnsureViewport(chartData.Count);
            // With two or fewer points, the full range already equals the minimum range of 1, so
            // there is nothing to zoom.
            if (chartData.Count <= 2)
            {
                return;
            }

            var plot = GetPlotArea();
            if (plot.Width <= 0 || !plot.Contains(point))
            {
                return;
            }

            var lastDomain = chartData.Count - 1;
            var currentRange = _viewEnd - _viewStart;
            var newRange = wheelDelta > 0 ? currentRange * 0.78 : currentRange * 1.28;
            // The new range is kept between 1 and the last index, so zooming out can never show
            // more than the whole series.
            newRange = Math.Clamp(newRange, MinimumVisiblePoints - 1, lastDomain);
            var pointerRatio = Math.Clamp((point.X - plot.Left) / plot.Width, 0d, 1d);
            var pointerDomain = _viewStart + currentRange * pointerRatio;
            // Subtracting the same fraction of the new range as the pointer's fraction of the old
            // range keeps pointerDomain under the cursor.
            _viewStart = pointerDomain - (newRange * pointerRatio);
            _viewEnd = _viewStart + newRange;
            ClampViewport(chartData.Count);
            InvalidateVisual();
        }

        /// <summary>
        /// Capturing the mouse lets PanTo keep receiving moves after the pointer leaves the
        /// control. The host must call EndPan to release the capture.
        /// </summary>
        public void BeginPan(Point point)
        {
            _lastPanPoint = point;
            CaptureMouse();
        }

        /// <summary>
        /// The pixel delta becomes a domain delta in proportion to the current range, and its sign
        /// is inverted so the data follows the drag. Example: with a plot 400 px wide, a range of 8
        /// and a drag 50 px to the right, the view shifts 1 index toward the start.
        /// </summary>
        public void PanTo(Point point)
        {
            if (_lastPanPoint is null)
            {
                return;
            }

            var chartData = GetChartData();
            EnsureViewport(chartData.Count);
            if (chartData.Count <= 2)
            {
                // Updating the anchor even when no pan happens keeps the next valid move from
                // jumping by the accumulated distance.
                _lastPanPoint = point;
                return;
            }

            var plot = GetPlotArea();
            if (plot.Width <= 0)
            {
                _lastPanPoint = point;
                return;
            }

            var deltaX = point.X - _lastPanPoint.Value.X;
            var currentRange = _viewEnd - _viewStart;
            var domainDelta = (-deltaX / plot.Width) * currentRange;
            _viewStart += domainDelta;
            _viewEnd += domainDelta;
            // ClampViewport keeps the range width, so at either end of the data the view stops
            // instead of shrinking.
            ClampViewport(chartData.Count);
            _lastPanPoint = point;
            InvalidateVisual();
        }

        public void EndPan()
        {
            _lastPanPoint = null;
            ReleaseMouseCapture();
        }

        public void ResetView()
        {
            // Setting the count to -1 makes EnsureViewport refit to the full range whatever the
            // current zoom is.
            _viewportDataCount = -1;
            EnsureViewport(GetChartData().Count);
            InvalidateVisual();
        }

        /// <summary>
        /// The panel is faked in 3D by offsetting a back panel 24 px right and 16 px up. A floor
        /// quad joins the plot's bottom edge to that offset edge. The rounded background and a
        /// gloss over the top 42% are drawn last, so they cover the front. The diagonal back-grid
        /// strokes in DrawGridAndAxes use the same 24 and 16 offsets, so they meet this shell.
        /// </summary>
        private void DrawPlotShell(DrawingContext drawingContext, Rect plot)
        {
            const double depth = 24;
            const double lift = 16;

            var sideGeometry = new StreamGeometry();
            using (var context = sideGeometry.Open())
            {
                context.BeginFigure(new Point(plot.Left + depth, plot.Top - lift), true, true);
                context.LineTo(new Point(plot.Right + depth, plot.Top - lift), true, true);
                context.LineTo(new Point(plot.Right + depth, plot.Bottom - lift), true, true);
                context.LineTo(new Point(plot.Left + depth, plot.Bottom - lift), true, true);
            }
            sideGeometry.Freeze();
            drawingContext.DrawGeometry(SideBrush, null, sideGeometry);

            var floorGeometry = new StreamGeometry();
            using (var context = floorGeometry.Open())
            {
                context.BeginFigure(plot.BottomLeft, true, true);
                context.LineTo(plot.BottomRight, true, true);
                context.LineTo(new Point(plot.Right + depth, plot.Bottom - lift), true, true);
                context.LineTo(new Point(plot.Left + depth, plot.Bottom - lift), true, true);
            }
            floorGeometry.Freeze();
            drawingContext.DrawGeometry(FloorBrush, null, floorGeometry);
            drawingContext.DrawRoundedRectangle(PlotBackground, null, plot, 8, 8);

            var highlight = new Rect(plot.Left, plot.Top, plot.Width, plot.Height * 0.42);
            drawingContext.DrawRoundedRectangle(ShineBrush, null, highlight, 8, 8);
        }

        private void DrawGridAndAxes(DrawingContext drawingContext, Rect plot, IReadOnlyList<string> labels)
        {
            // Five horizontal lines sit at quarter steps and are labelled from the maximum at the
            // top down to the minimum. With bounds 0 and 100, they read 100.0, 75.0, 50.0, 25.0
            // and 0.0.
            for (var step = 0; step <= 4; step++)
            {
                var ratio = step / 4d;
                var y = plot.Top + (plot.Height * ratio);
                var value = YAxisMaximum - ((YAxisMaximum - YAxisMinimum) * ratio);
                drawingContext.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
                drawingContext.DrawLine(BackGridPen, new Point(plot.Left, y), new Point(plot.Left + 24, y - 16));
                drawingContext.DrawLine(BackGridPen, new Point(plot.Right, y), new Point(plot.Right + 24, y - 16));
                DrawLabel(drawingContext, value.ToString("0.0", CultureInfo.InvariantCulture), 4, y - 8);
            }

            var labelCount = labels.Count;
            // Only whole indices get a vertical line and label. The 0.001 tolerance keeps lines at
            // the exact view edges despite floating-point drift after zoom or pan.
            for (var index = 0; index < labelCount; index++)
            {
                var domain = index;
                if (domain < _viewStart - 0.001 || domain > _viewEnd + 0.001)
                {
                    continue;
                }

                var x = DomainToX(plot, domain);
                drawingContext.DrawLine(GridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
                drawingContext.DrawLine(BackGridPen, new Point(x, plot.Bottom), new Point(x + 24, plot.Bottom - 16));
                DrawCenteredLabel(drawingContext, labels[index], x, plot.Bottom + 10);
            }

            drawingContext.DrawLine(AxisPen, plot.BottomLeft, plot.BottomRight);
            drawingContext.DrawLine(AxisPen, plot.BottomLeft, plot.TopLeft);

            // labelCount equals the padded data count, so this caption appears only when the view
            // is narrower than the full data. It shows the bounds as 1-based positions; the
            // Math.Max mirrors the 0-to-1 view used for one point.
            if (_viewStart > 0.05 || _viewEnd < Math.Max(1, labelCount - 1) - 0.05)
            {
                var rangeText = $"{_viewStart + 1:0.#}-{_viewEnd + 1:0.#}";
                DrawLabel(drawingContext, rangeText, plot.Right - 54, plot.Top + 8);
            }
        }

        /// <summary>
        /// Series are drawn in a fixed order, so a later series paints over an earlier one where
        /// they overlap.
        /// </summary>
        private void DrawSeries(DrawingContext drawingContext, Rect plot, ChartData data)
        {
            if (Show20)
            {
                DrawSeries(drawingContext, plot, data.Values20, "#3B82F6", "#93C5FD");
            }

            if (Show60)
            {
                DrawSeries(drawingContext, plot, data.Values60, "#6366F1", "#C4B5FD");
            }

            if (Show85)
            {
                DrawSeries(drawingContext, plot, data.Values85, "#A855F7", "#F0ABFC");
            }
        }

        private void DrawSeries(DrawingContext drawingContext, Rect plot, IReadOnlyList<double> values, string strokeColor, string glowColor)
        {
            if (values.Count == 0)
            {
                return;
            }

            // Each point is placed by its original index, and then non-finite y values are
            // dropped. This makes the line connect straight across a missing value instead of
            // breaking. Points more than 18 px beyond either side of the plot are also dropped,
            // which keeps the nearest off-screen neighbours so lines run to the edge.
            var points = values
                .Select((value, index) => ToPoint(plot, value, index))
                .Where(point => double.IsFinite(point.Y) && point.X >= plot.Left - 18 && point.X <= plot.Right + 18)
                .ToList();
            if (points.Count == 0)
            {
                return;
            }

            var geometry = BuildGeometry(points);
            // This copy, shifted 4 px right and 5 px down, is the drop shadow drawn under the
            // line.
            var geometryShadow = BuildGeometry(points.Select(point => new Point(point.X + 4, point.Y + 5)).ToList());

            // Stroke layers go from widest and faintest to thinnest: shadow, glow, main colour,
            // and then a white highlight on top.
            drawingContext.DrawGeometry(null, CreatePen("#0F172A", 7, 0.08), geometryShadow);
            drawingContext.DrawGeometry(null, CreatePen(glowColor, 9, 0.22), geometry);
            drawingContext.DrawGeometry(null, CreatePen(strokeColor, 3, 0.96), geometry);
            drawingContext.DrawGeometry(null, CreatePen("#FFFFFF", 1, 0.45), geometry);

            var dotBrush = CreateBrush(strokeColor, 0.98);
            var glowBrush = CreateBrush(glowColor, 0.34);
            // Each dot is stacked the same way: an offset shadow, a glow halo, a solid dot and a
            // small white highlight up and left of centre.
            foreach (var point in points)
            {
                drawingContext.DrawEllipse(CreateBrush("#0F172A", 0.12), null, new Point(point.X + 3, point.Y + 4), 4.2, 4.2);
                drawingContext.DrawEllipse(glowBrush, null, point, 6.2, 6.2);
                drawingContext.DrawEllipse(dotBrush, null, point, 3.2, 3.2);
                drawingContext.DrawEllipse(Brushes.White, null, new Point(point.X - 0.8, point.Y - 0.8), 1.1, 1.1);
            }
        }

        /// <summary>
        /// The value is mapped linearly between the axis bounds and clamped to the plot. A zero or
        /// negative axis span is replaced by 0.0001 to avoid dividing by zero. depthOffset lifts
        /// points by 0 px at _viewStart, rising to 7 px at _viewEnd, to suggest depth. Example:
        /// with a view of 0 to 10, index 5 is raised 3.5 px.
        /// </summary>
        private Point ToPoint(Rect plot, double value, int index)
        {
            var x = DomainToX(plot, index);
            var range = Math.Max(YAxisMaximum - YAxisMinimum, 0.0001);
            var ratio = (value - YAxisMinimum) / range;
            ratio = Math.Clamp(ratio, 0, 1);
            var depthOffset = ((index - _viewStart) / Math.Max(_viewEnd - _viewStart, 0.0001)) * 7;
            var y = plot.Bottom - (plot.Height * ratio) - depthOffset;
            return new Point(x, y);
        }

        /// <summary>
        /// This is a linear map from the view bounds to the plot edges. Example: with plot left 42,
        /// width 400 and view 2 to 6, domain 4 lands at 42 + 400 × 2 / 4 = 242.
        /// </summary>
        private double DomainToX(Rect plot, double domain)
        {
            var range = Math.Max(_viewEnd - _viewStart, 0.0001);
            return plot.Left + (plot.Width * (domain - _viewStart) / range);
        }

        /// <summary>
        /// Fewer than two points get the fixed 0-to-1 view. A changed count, or an inverted or
        /// empty view, is refitted to the full 0-to-last-index range. Otherwise the current view is
        /// only clamped, which preserves the user's zoom and pan across redraws.
        /// </summary>
        private void EnsureViewport(int dataCount)
        {
            if (dataCount <= 1)
            {
                _viewStart = 0;
                _viewEnd = 1;
                _viewportDataCount = dataCount;
                return;
            }

            if (_viewportDataCount != dataCount || _viewEnd <= _viewStart)
            {
                _viewStart = 0;
                _viewEnd = dataCount - 1;
                _viewportDataCount = dataCount;
                return;
            }

            ClampViewport(dataCount);
        }

        /// <summary>
        /// An out-of-range view is shifted back inside while its width is kept, and that width is
        /// limited to between 1 and the last index. Example: with 11 points, -1.5 to 3.5 becomes 0
        /// to 5, and 8 to 12 becomes 5 to 10. The final Max and Min catch any leftover overshoot.
        /// </summary>
        private void ClampViewport(int dataCount)
        {
            if (dataCount <= 1)
            {
                _viewStart = 0;
                _viewEnd = 1;
                return;
            }

            var maxDomain = dataCount - 1;
            var visibleRange = Math.Clamp(_viewEnd - _viewStart, MinimumVisiblePoints - 1, maxDomain);
            if (_viewStart < 0)
            {
                _viewStart = 0;
                _viewEnd = visibleRange;
            }

            if (_viewEnd > maxDomain)
            {
                _viewEnd = maxDomain;
                _viewStart = _viewEnd - visibleRange;
            }

            _viewStart = Math.Max(0, _viewStart);
            _viewEnd = Math.Min(maxDomain, _viewEnd);
        }

        private void DrawLabel(DrawingContext drawingContext, string text, double x, double y)
        {
            drawingContext.DrawText(CreateFormattedText(text), new Point(x, y));
        }

        private void DrawCenteredLabel(DrawingContext drawingContext, string text, double centerX, double y)
        {
            var formattedText = CreateFormattedText(text);
            drawingContext.DrawText(formattedText, new Point(centerX - (formattedText.Width / 2d), y));
        }

        /// <summary>
        /// Text is laid out at the element's current DPI in 10 DIP, using the shared typeface and
        /// label brush.
        /// </summary>
        private FormattedText CreateFormattedText(string text)
        {
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            return new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                10d,
                LabelBrush,
                pixelsPerDip);
        }

        /// <summary>
        /// The lists are rebuilt from the bound properties on every call, so the chart always
        /// reflects the current values. count is the longest of the three value lists and the label
        /// list. Shorter value lists are not padded, so their lines simply end early.
        /// </summary>
        private ChartData GetChartData()
        {
            var values20 = ToDoubleList(Values20);
            var values60 = ToDoubleList(Values60);
            var values85 = ToDoubleList(Values85);
            var labels = ToStringList(Labels);
            var count = new[] { values20.Count, values60.Count, values85.Count, labels.Count }.Max();
            if (labels.Count < count)
            {
                // Missing labels continue the 1-based numbering. With 3 labels and a count of 5,
                // "4" and "5" are added.
                labels.AddRange(Enumerable.Range(labels.Count + 1, count - labels.Count).Select(value => value.ToString(CultureInfo.InvariantCulture)));
            }

            return new ChartData(values20, values60, values85, labels, count);
        }

        /// <summary>
        /// The margins are 42 left, 22 top, 32 right and 42 bottom. Example: a 500 × 300 control
        /// gives a plot of (42, 22, 426, 236). The Max calls make a control narrower or shorter
        /// than its margins yield a zero-size plot, which ZoomAt and PanTo check for.
        /// </summary>
        private static Rect GetPlotArea(double width, double height)
        {
            const double left = 42;
            const double top = 22;
            const double right = 32;
            const double bottom = 42;
            var plotWidth = Math.Max(left, width - right);
            var plotHeight = Math.Max(top, height - bottom);
            return new Rect(left, top, Math.Max(0, plotWidth - left), Math.Max(0, plotHeight - top));
        }

        /// <summary>
        /// This builds an open, unfilled polyline. The caller passes a non-empty list; a single
        /// point yields a figure with no segments.
        /// </summary>
        private static StreamGeometry BuildGeometry(IReadOnlyList<Point> points)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(points[0], false, false);
                for (var index = 1; index < points.Count; index++)
                {
                    context.LineTo(points[index], true, true);
                }
            }

            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// This only marks the fit as stale. The refit happens later in EnsureViewport, on the next
        /// render or interaction.
        /// </summary>
        private static void ResetViewport(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is TrendChartControl control)
            {
                control._viewportDataCount = -1;
            }
        }

        /// <summary>
        /// Only boxed double values are accepted. Any other item, such as an int, a string or null,
        /// becomes NaN in its slot, which keeps the series aligned with the labels by index.
        /// </summary>
        private static List<double> ToDoubleList(IEnumerable? values)
        {
            if (values is null)
            {
                return new List<double>();
            }

            var list = new List<double>();
            foreach (var value in values)
            {
                if (value is double number && double.IsFinite(number))
                {
                    list.Add(number);
                }
                else
                {
                    list.Add(double.NaN);
                }
            }

            return list;
        }

        private static List<string> ToStringList(IEnumerable? values)
        {
            // Null items become empty labels, so positions stay aligned with the value lists.
            return values is null ? new List<string>() : values.Cast<object?>().Select(value => value?.ToString() ?? string.Empty).ToList();
        }

        /// <summary>
        /// AffectsRender makes any change to these properties schedule a new OnRender pass.
        /// </summary>
        private static FrameworkPropertyMetadata VisualPropertyMetadata(object defaultValue, PropertyChangedCallback? propertyChangedCallback = null)
        {
            return new FrameworkPropertyMetadata(
                defaultValue,
                FrameworkPropertyMetadataOptions.AffectsRender,
                propertyChangedCallback);
        }

        private sealed record ChartData(
            IReadOnlyList<double> Values20,
            IReadOnlyList<double> Values60,
            IReadOnlyList<double> Values85,
            IReadOnlyList<string> Labels,
            int Count);

        /// <summary>
        /// Round caps and joins smooth the line ends and corners. The pen is frozen before it is
        /// returned.
        /// </summary>
        private static Pen CreatePen(string color, double thickness, double opacity)
        {
            var pen = new Pen(CreateBrush(color, opacity), thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };

            pen.Freeze();
            return pen;
        }

        private static SolidColorBrush BrushFrom(string color)
        {
            return CreateBrush(color, 1);
        }

        /// <summary>
        /// Transparency is set through Brush.Opacity, and the colour's own alpha is left as parsed.
        /// </summary>
        private static SolidColorBrush CreateBrush(string color, double opacity)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Opacity = opacity;
            brush.Freeze();
            return brush;
        }

        private static LinearGradientBrush CreateLinearBrush(string startColor, string endColor, Point startPoint, Point endPoint, double opacity)
        {
            return CreateLinearBrush(startColor, endColor, startPoint, endPoint, opacity, opacity);
        }

        /// <summary>
        /// Each stop's colour is replaced with a copy whose alpha comes from the given opacity, so
        /// the two ends can fade differently. ShineBrush uses this to go from 0.34 down to fully
        /// transparent.
        /// </summary>
        private static LinearGradientBrush CreateLinearBrush(string startColor, string endColor, Point startPoint, Point endPoint, double startOpacity, double endOpacity)
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = startPoint,
                EndPoint = endPoint
            };

            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(startColor), 0));
            brush.GradientStops[^1].Color = WithOpacity(startColor, startOpacity);
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(endColor), 1));
            brush.GradientStops[^1].Color = WithOpacity(endColor, endOpacity);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Opacity is scaled to a byte and replaces any alpha in the parsed colour. Example: 0.34 ×
        /// 255 = 86.7, which rounds to 87.
        /// </summary>
        private static Color WithOpacity(string color, double opacity)
        {
            var parsed = (Color)ColorConverter.ConvertFromString(color);
            parsed.A = (byte)Math.Clamp((int)Math.Round(opacity * 255), 0, 255);
            return parsed;
        }
    }
}
