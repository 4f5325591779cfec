/*
 * Draws a standard series and a sample series as polylines on a fixed 0–120 vertical scale, with a
 * horizontal view measured in fractional data indices. The view can be panned by dragging, zoomed
 * with the wheel and reset with a double-click, and a hover readout follows the pointer. Each
 * render and mouse event rebuilds the data from the bound properties through GetSpectrumData, and
 * EnsureViewport/ClampViewport keep _viewStart and _viewEnd valid before MapX and MapY convert
 * indices and values to pixels. Replacing any data property resets the view, while the two Show
 * toggles only repaint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace 光泽度Pro;

public sealed class ColorimeterSpectrumChartControl : FrameworkElement
{
    /// <summary>
    /// Each of the three data properties uses ResetViewport, so assigning new data discards the
    /// current zoom and pan and clears the hover.
    /// </summary>
    public static readonly DependencyProperty StandardValuesProperty =
        DependencyProperty.Register(nameof(StandardValues), typeof(IEnumerable), typeof(ColorimeterSpectrumChartControl), VisualPropertyMetadata(null, ResetViewport));

    public static readonly DependencyProperty SampleValuesProperty =
        DependencyProperty.Register(nameof(SampleValues), typeof(IEnumerable), typeof(ColorimeterSpectrumChartControl), VisualPropertyMetadata(null, ResetViewport));

    public static readonly DependencyProperty LabelsProperty =
        DependencyProperty.Register(nameof(Labels), typeof(IEnumerable), typeof(ColorimeterSpectrumChartControl), VisualPropertyMetadata(null, ResetViewport));

    /// <summary>
    /// The visibility toggles use the default callback, which only repaints, so the current zoom
    /// and pan survive a toggle.
    /// </summary>
    public static readonly DependencyProperty ShowStandardProperty =
        DependencyProperty.Register(nameof(ShowStandard), typeof(bool), typeof(ColorimeterSpectrumChartControl), VisualPropertyMetadata(true));

    public static readonly DependencyProperty ShowSampleProperty =
        DependencyProperty.Register(nameof(ShowSample), typeof(bool), typeof(ColorimeterSpectrumChartControl), VisualPropertyMetadata(true));

    /// <summary>
    /// The smallest view width is this value minus one, one index step between the edges. With 2
    /// the width is 1, so a fully zoomed view still spans two neighbouring points.
    /// </summary>
    private const double MinimumVisiblePoints = 2d;
    private static readonly Typeface LabelTypeface = new("Segoe UI");
    private static readonly Brush LabelBrush = BrushFrom("#64748B");
    private static readonly Brush MutedBrush = BrushFrom("#94A3B8");
    private static readonly Brush PlotBackground = BrushFrom("#F8FAFC");
    private static readonly Pen GridPen = CreatePen("#E2E8F0", 1d, 0.85d);
    private static readonly Pen AxisPen = CreatePen("#CBD5E1", 1.1d, 1d);
    private static readonly Pen StandardPen = CreatePen("#2563EB", 2.4d, 1d);
    private static readonly Pen SamplePen = CreatePen("#2E9AA6", 2.4d, 1d);
    private static readonly Pen HoverPen = CreatePen("#94A3B8", 1d, 0.8d);

    /// <summary>
    /// These two fields hold the fractional data indices at the plot's left and right edges. The
    /// initial values are replaced when the first render fits the view.
    /// </summary>
    private double _viewStart;
    private double _viewEnd = 7;
    /// <summary>
    /// This holds the point count the view was last fitted to. -1 forces EnsureViewport to refit to
    /// the full range.
    /// </summary>
    private int _viewportDataCount = -1;
    /// <summary>
    /// Non-null only while a left-button drag is in progress, and it holds the previous pointer
    /// position in control coordinates.
    /// </summary>
    private Point? _lastPanPoint;
    /// <summary>
    /// This holds the data index under the pointer, or null when there is no hover.
    /// </summary>
    private int? _hoverIndex;

    public ColorimeterSpectrumChartControl()
    {
        // Axis value labels are drawn 36 px left of the plot. The plot's left edge can be as close
        // as 30 px, so without clipping that text could paint outside the element.
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        MouseMove += OnMouseMove;
        MouseLeave += OnMouseLeave;
        MouseWheel += OnMouseWheel;
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
    }

    public IEnumerable? StandardValues
    {
        get => (IEnumerable?)GetValue(StandardValuesProperty);
        set => SetValue(StandardValuesProperty, value);
    }

    public IEnumerable? SampleValues
    {
        get => (IEnumerable?)GetValue(SampleValuesProperty);
        set => SetValue(SampleValuesProperty, value);
    }

    public IEnumerable? Labels
    {
        get => (IEnumerable?)GetValue(LabelsProperty);
        set => SetValue(LabelsProperty, value);
    }

    public bool ShowStandard
    {
        get => (bool)GetValue(ShowStandardProperty);
        set => SetValue(ShowStandardProperty, value);
    }

    public bool ShowSample
    {
        get => (bool)GetValue(ShowSampleProperty);
        set => SetValue(ShowSampleProperty, value);
    }

    /// <summary>
    /// Layers are painted in order: background, grid and axes, standard line, sample line, then
    /// hover. Each later layer covers the earlier ones.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        var data = GetSpectrumData();
        EnsureViewport(data.Count);
        var plot = GetPlotArea(ActualWidth, ActualHeight);
        // Filling the whole element with a non-null brush makes the margins around the plot
        // hit-testable too, so mouse events arrive across the full area.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        drawingContext.DrawRoundedRectangle(PlotBackground, CreatePen("#E2E8F0", 1, 1), plot, 10, 10);

        if (data.Count == 0 || (!ShowStandard && !ShowSample))
        {
            DrawCenteredText(drawingContext, "No spectrum data", plot);
            return;
        }

        // The vertical scale is fixed at 0–120 and does not adapt to the data. MapY pins larger
        // values to the top and negative values to the bottom.
        const double maxValue = 120d;
        DrawGridAndAxes(drawingContext, plot, data, maxValue);

        if (ShowStandard)
        {
            DrawSeries(drawingContext, plot, data.StandardValues, data.Count, maxValue, StandardPen);
        }

        if (ShowSample)
        {
            DrawSeries(drawingContext, plot, data.SampleValues, data.Count, maxValue, SamplePen);
        }

        DrawHover(drawingContext, plot, data, maxValue);
    }

    /// <summary>
    /// Every property invalidates render. When no callback is passed, InvalidateVisualOnly is used
    /// as well.
    /// </summary>
    private static FrameworkPropertyMetadata VisualPropertyMetadata(object? defaultValue, PropertyChangedCallback? callback = null)
    {
        return new FrameworkPropertyMetadata(
            defaultValue,
            FrameworkPropertyMetadataOptions.AffectsRender,
            callback ?? InvalidateVisualOnly);
    }

    private static void InvalidateVisualOnly(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs _)
    {
        if (dependencyObject is ColorimeterSpectrumChartControl chart)
        {
            chart.InvalidateVisual();
        }
    }

    /// <summary>
    /// The -1 sentinel makes the next EnsureViewport show the full new range. Clearing the hover
    /// stops an index from the old data being drawn against the new data.
    /// </summary>
    private static void ResetViewport(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs _)
    {
        if (dependencyObject is ColorimeterSpectrumChartControl chart)
        {
            chart._viewportDataCount = -1;
            chart._hoverIndex = null;
            chart.InvalidateVisual();
        }
    }

    /// <summary>
    /// Count is the length of the longer series. Labels are padded with generated names to at least
    /// Count. For example, 5 standard values, 3 sample values and 2 labels give Count 5, and labels
    /// F3, F4 and F5 are appended.
    /// </summary>
    private SpectrumData GetSpectrumData()
    {
        var standardValues = ToDoubleList(StandardValues);
        var sampleValues = ToDoubleList(SampleValues);
        var count = Math.Max(standardValues.Count, sampleValues.Count);
        var labels = ToStringList(Labels);
        while (labels.Count < count)
        {
            labels.Add($"F{labels.Count + 1}");
        }

        return new SpectrumData(standardValues, sampleValues, labels, count);
    }

    /// <summary>
    /// Null items are skipped. Doubles are taken directly, and anything else is formatted with the
    /// invariant culture and parsed; items that fail to parse are dropped. Dropping shifts later
    /// values down, so [1, "x", 3] becomes [1, 3].
    /// </summary>
    private static List<double> ToDoubleList(IEnumerable? values)
    {
        var result = new List<double>();
        if (values is null)
        {
            return result;
        }

        foreach (var value in values)
        {
            if (value is null)
            {
                continue;
            }

            if (value is double number)
            {
                result.Add(number);
            }
            else if (double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                result.Add(number);
            }
        }

        return result;
    }

    /// <summary>
    /// Null or whitespace items are dropped, which also shifts the remaining labels to lower
    /// indices.
    /// </summary>
    private static List<string> ToStringList(IEnumerable? values)
    {
        var result = new List<string>();
        if (values is null)
        {
            return result;
        }

        foreach (var item in values)
        {
            var text = Convert.ToString(item, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(text))
            {
                result.Add(text);
            }
        }

        return result;
    }

    /// <summary>
    /// Lazily yields the standard values and then the sample values, each only when its toggle is
    /// on.
    /// </summary>
    private IEnumerable<double> GetVisibleValues(SpectrumData data)
    {
        if (ShowStandard)
        {
            foreach (var value in data.StandardValues)
            {
                yield return value;
            }
        }

        if (ShowSample)
        {
            foreach (var value in data.SampleValues)
            {
                yield return value;
            }
        }
    }

    /// <summary>
    /// With zero or one point the view is fixed at 0..1. If the count matches the last fit, the
    /// user's zoom and pan are kept and only clamped. Otherwise the view spans every index, so a
    /// count of 10 gives 0..9.
    /// </summary>
    private void EnsureViewport(int count)
    {
        if (count <= 1)
        {
            _viewStart = 0;
            _viewEnd = 1;
            _viewportDataCount = count;
            return;
        }

        if (_viewportDataCount == count)
        {
            ClampViewport(count);
            return;
        }

        _viewStart = 0;
        _viewEnd = count - 1;
        _viewportDataCount = count;
    }

    /// <summary>
    /// The view is shifted back inside 0..count-1 while its width, bounded between minWidth and the
    /// full range, is preserved. With count 10 and view 7.5..11.5 (width 4), the result is 5..9. A
    /// view of -2..3 becomes 0..5.
    /// </summary>
    private void ClampViewport(int count)
    {
        if (count <= 1)
        {
            _viewStart = 0;
            _viewEnd = 1;
            return;
        }

        var max = count - 1d;
        // With count 2, max is 1, so minWidth is 1 and the view must cover the whole range.
        var minWidth = Math.Min(MinimumVisiblePoints - 1d, max);
        var width = Math.Clamp(_viewEnd - _viewStart, minWidth, max);
        if (_viewStart < 0)
        {
            _viewStart = 0;
            _viewEnd = width;
        }

        if (_viewEnd > max)
        {
            _viewEnd = max;
            _viewStart = Math.Max(0, _viewEnd - width);
        }
    }

    /// <summary>
    /// The left margin is 12% of the width, limited to 30–42 px: a width of 300 gives 36 and a
    /// width of 500 gives 42. The size is at least 1 so later divisions by plot width or height
    /// never divide by zero.
    /// </summary>
    private Rect GetPlotArea(double width, double height)
    {
        var left = Math.Min(42d, Math.Max(30d, width * 0.12d));
        const double top = 14d;
        const double bottom = 28d;
        var right = 14d;
        return new Rect(left, top, Math.Max(1, width - left - right), Math.Max(1, height - top - bottom));
    }

    /// <summary>
    /// Five horizontal grid lines are labelled 0, 30, 60, 90 and 120 when maxValue is 120. After
    /// the axes, vertical ticks are drawn for whole indices inside the view.
    /// </summary>
    private void DrawGridAndAxes(DrawingContext drawingContext, Rect plot, SpectrumData data, double maxValue)
    {
        for (var i = 0; i <= 4; i++)
        {
            var ratio = i / 4d;
            var y = plot.Bottom - (plot.Height * ratio);
            drawingContext.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            DrawText(drawingContext, (maxValue * ratio).ToString("0", CultureInfo.InvariantCulture), plot.Left - 36, y - 7, 9, LabelBrush);
        }

        drawingContext.DrawLine(AxisPen, new Point(plot.Left, plot.Bottom), new Point(plot.Right, plot.Bottom));
        drawingContext.DrawLine(AxisPen, new Point(plot.Left, plot.Top), new Point(plot.Left, plot.Bottom));

        // Only whole indices within the view get ticks. A view of 2.3..6.8 gives ticks for indices
        // 3 through 6.
        var first = Math.Max(0, (int)Math.Ceiling(_viewStart));
        var last = Math.Min(data.Count - 1, (int)Math.Floor(_viewEnd));
        for (var index = first; index <= last; index++)
        {
            var x = MapX(index, plot, data.Count);
            // Above 12 points, multiples of 5 plus the last visible index are labelled. Otherwise
            // the first, the last and the odd indices are labelled, so 8 points in view 0..7 give
            // 0, 1, 3, 5 and 7.
            if (data.Count > 12
                ? index % 5 == 0 || index == last
                : index == first || index == last || index % 2 == 1)
            {
                drawingContext.DrawLine(GridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
                var label = index < data.Labels.Count ? data.Labels[index] : $"F{index + 1}";
                DrawCenteredText(drawingContext, label, x, plot.Bottom + 8, 9, LabelBrush);
            }
        }
    }

    /// <summary>
    /// Points are collected for indices inside the view, with a 0.01 tolerance so edges that land
    /// just off a whole index after zoom arithmetic still include it. A series shorter than count
    /// stops at its own length.
    /// </summary>
    private void DrawSeries(DrawingContext drawingContext, Rect plot, IReadOnlyList<double> values, int count, double maxValue, Pen pen)
    {
        var points = new List<Point>();
        for (var index = 0; index < count && index < values.Count; index++)
        {
            if (index < _viewStart - 0.01 || index > _viewEnd + 0.01)
            {
                continue;
            }

            points.Add(new Point(MapX(index, plot, count), MapY(values[index], plot, maxValue)));
        }

        // A polyline needs at least two points, so a view or series holding one point draws
        // nothing for that series.
        if (points.Count < 2)
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], false, false);
            context.PolyLineTo(points.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }

        // Freezing makes the geometry immutable, so WPF does not need to track changes to it.
        geometry.Freeze();
        drawingContext.DrawGeometry(null, pen, geometry);
    }

    private void DrawHover(DrawingContext drawingContext, Rect plot, SpectrumData data, double maxValue)
    {
        // The index is checked against the current data because the data may have changed since
        // the hover was recorded.
        if (_hoverIndex is null || _hoverIndex.Value < 0 || _hoverIndex.Value >= data.Count)
        {
            return;
        }

        var index = _hoverIndex.Value;
        if (index < _viewStart || index > _viewEnd)
        {
            return;
        }

        var x = MapX(index, plot, data.Count);
        drawingContext.DrawLine(HoverPen, new Point(x, plot.Top), new Point(x, plot.Bottom));

        // A series without a value at this index is shown as 0 in the readout.
        var standard = index < data.StandardValues.Count ? data.StandardValues[index] : 0;
        var sample = index < data.SampleValues.Count ? data.SampleValues[index] : 0;
        var label = index < data.Labels.Count ? data.Labels[index] : $"{400 + (index * 10)}";
        var tooltip = $"{label}nm  STD {standard:0.#}%  SMP {sample:0.#}%";
        // The same text is also assigned to the element's ToolTip, so the standard WPF tooltip
        // shows it as well.
        ToolTip = tooltip;
        // The callout width is estimated at 6.4 px per character and limited to 110–160 px, so a
        // 30-character text gives 160. It is then kept at least 4 px inside the plot edges.
        var calloutWidth = Math.Min(160, Math.Max(110, tooltip.Length * 6.4));
        var textX = Math.Clamp(x - (calloutWidth / 2), plot.Left + 4, plot.Right - calloutWidth - 4);
        var textY = plot.Top + 8;
        drawingContext.DrawRoundedRectangle(BrushFrom("#FFFFFF"), CreatePen("#CBD5E1", 0.8, 1), new Rect(textX, textY, calloutWidth, 22), 6, 6);
        DrawText(drawingContext, tooltip, textX + 8, textY + 5, 9, LabelBrush);
    }

    /// <summary>
    /// Maps the view range linearly across the plot width, pinning indices outside the view to the
    /// nearest edge. With view 2..6 and a 400 px plot starting at 40, index 4 maps to 240.
    /// </summary>
    private double MapX(int index, Rect plot, int count)
    {
        if (count <= 1 || _viewEnd <= _viewStart)
        {
            return plot.Left;
        }

        var ratio = (index - _viewStart) / (_viewEnd - _viewStart);
        return plot.Left + (Math.Clamp(ratio, 0, 1) * plot.Width);
    }

    /// <summary>
    /// A value of 60 on a 120 scale, in a plot 200 px high with its bottom at 214, maps to 114.
    /// </summary>
    private static double MapY(double value, Rect plot, double maxValue)
    {
        var ratio = maxValue <= 0 ? 0 : Math.Clamp(value / maxValue, 0, 1);
        return plot.Bottom - (ratio * plot.Height);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var data = GetSpectrumData();
        if (data.Count == 0)
        {
            return;
        }

        var position = e.GetPosition(this);
        var plot = GetPlotArea(ActualWidth, ActualHeight);
        // While dragging, the pixel movement is converted into index units of the current width.
        // Moving right scrolls toward lower indices: with width 4 and a 400 px plot, a 100 px drag
        // to the right shifts the view by -1.
        if (_lastPanPoint is { } last && e.LeftButton == MouseButtonState.Pressed)
        {
            var width = _viewEnd - _viewStart;
            var delta = -(position.X - last.X) / Math.Max(plot.Width, 1) * width;
            _viewStart += delta;
            _viewEnd += delta;
            ClampViewport(data.Count);
            _lastPanPoint = position;
            InvalidateVisual();
            return;
        }

        if (!plot.Contains(position) || _viewEnd <= _viewStart)
        {
            if (_hoverIndex is not null)
            {
                _hoverIndex = null;
                InvalidateVisual();
            }
            return;
        }

        var ratio = Math.Clamp((position.X - plot.Left) / plot.Width, 0, 1);
        // The index nearest the pointer is chosen by rounding and then clamped to the data range.
        var nextHover = (int)Math.Round(_viewStart + ratio * (_viewEnd - _viewStart));
        nextHover = Math.Clamp(nextHover, 0, data.Count - 1);
        if (_hoverIndex != nextHover)
        {
            _hoverIndex = nextHover;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Leaving the element ends any drag and releases capture, so a later move without a button
    /// press does not pan.
    /// </summary>
    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        _hoverIndex = null;
        _lastPanPoint = null;
        ReleaseMouseCapture();
        InvalidateVisual();
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var data = GetSpectrumData();
        // The view is fitted first so that a wheel turn before any render, or after new data,
        // works on a valid range.
        EnsureViewport(data.Count);
        if (data.Count <= 2)
        {
            return;
        }

        var plot = GetPlotArea(ActualWidth, ActualHeight);
        var position = e.GetPosition(this);
        if (!plot.Contains(position))
        {
            return;
        }

        var maximum = data.Count - 1d;
        var currentWidth = _viewEnd - _viewStart;
        // Each notch narrows the view to 78% of its width or widens it to 128%, keeping between 1
        // and count-1 index units. The index under the pointer stays at the same screen fraction.
        // For example, view 0..9 with the pointer at the middle zooms in to 0.99..8.01.
        var zoomFactor = e.Delta > 0 ? 0.78 : 1.28;
        var nextWidth = Math.Clamp(currentWidth * zoomFactor, 1d, maximum);
        var ratio = Math.Clamp((position.X - plot.Left) / plot.Width, 0, 1);
        var focal = _viewStart + currentWidth * ratio;
        _viewStart = focal - nextWidth * ratio;
        _viewEnd = _viewStart + nextWidth;
        ClampViewport(data.Count);
        InvalidateVisual();
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click clears the fitted count and refits, so the view returns to the full
        // range. The first click has already started a drag, which the button-up handler ends.
        if (e.ClickCount >= 2)
        {
            _viewportDataCount = -1;
            EnsureViewport(GetSpectrumData().Count);
            InvalidateVisual();
            return;
        }

        // Capturing the mouse keeps move events arriving while the drag leaves the element.
        _lastPanPoint = e.GetPosition(this);
        CaptureMouse();
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _lastPanPoint = null;
        ReleaseMouseCapture();
    }

    private void DrawText(DrawingContext drawingContext, string text, double x, double y, double fontSize, Brush brush)
    {
        drawingContext.DrawText(CreateFormattedText(text, fontSize, brush), new Point(x, y));
    }

    private void DrawCenteredText(DrawingContext drawingContext, string text, Rect bounds)
    {
        var formatted = CreateFormattedText(text, 11, MutedBrush);
        drawingContext.DrawText(formatted, new Point(
            bounds.Left + ((bounds.Width - formatted.Width) / 2),
            bounds.Top + ((bounds.Height - formatted.Height) / 2)));
    }

    private void DrawCenteredText(DrawingContext drawingContext, string text, double centerX, double y, double fontSize, Brush brush)
    {
        var formatted = CreateFormattedText(text, fontSize, brush);
        drawingContext.DrawText(formatted, new Point(centerX - (formatted.Width / 2), y));
    }

    private FormattedText CreateFormattedText(string text, double fontSize, Brush brush)
    {
        // The current DPI scale is passed so that text metrics and rendering match the monitor
        // scaling.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            LabelTypeface,
            fontSize,
            brush,
            pixelsPerDip);
    }

    /// <summary>
    /// Pens and brushes are frozen so the static instances can be shared across every render
    /// without change tracking. Opacity is applied through the brush.
    /// </summary>
    private static Pen CreatePen(string color, double thickness, double opacity)
    {
        var pen = new Pen(CreateBrush(color, opacity), thickness);
        pen.Freeze();
        return pen;
    }

    private static Brush BrushFrom(string color)
    {
        return CreateBrush(color, 1d);
    }

    private static Brush CreateBrush(string color, double opacity)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Opacity = opacity;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Holds a snapshot of one conversion of the bound properties. Count is the length of the
    /// longer series, and Labels holds at least Count entries.
    /// </summary>
    private sealed record SpectrumData(
        IReadOnlyList<double> StandardValues,
        IReadOnlyList<double> SampleValues,
        IReadOnlyList<string> Labels,
        int Count);
}
