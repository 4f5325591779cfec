/*
 * Adds mouse pan and zoom to the trend chart and exposes the report button as an event. A left
 * press inside the plot area arms interaction and starts a pan. Moving with the button held pans,
 * and releasing the button or leaving the chart ends the pan. A double-click inside the plot
 * resets the view. The wheel zooms only while interaction is armed and the pointer is over the
 * plot. Otherwise the wheel disarms interaction and scrolls the nearest ancestor ScrollViewer, so
 * the page keeps scrolling past the chart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace 光泽度Pro.Views.Products.Gloss
{
    public partial class GlossTrendQualityPanel : UserControl
    {
        /// <summary>
        /// Armed flag that gates wheel zooming. It is set by any press inside the plot area. It is
        /// cleared by a press outside, a wheel event outside the armed plot, or the mouse leaving
        /// the chart.
        /// </summary>
        private bool _isTrendChartInteractionEnabled;

        public event RoutedEventHandler? GenerateReportRequested;

        public GlossTrendQualityPanel()
        {
            InitializeComponent();
        }

        private void TrendChart_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var point = e.GetPosition(TrendChart);
            // This test runs first so that the second press of a double-click resets the view
            // instead of starting another pan.
            if (e.ClickCount >= 2 && IsPointInsideTrendChartPlotArea(point))
            {
                TrendChart.ResetView();
                SetTrendChartInteractionEnabled(true);
                e.Handled = true;
                return;
            }

            if (IsPointInsideTrendChartPlotArea(point))
            {
                SetTrendChartInteractionEnabled(true);
                TrendChart.Focus();
                TrendChart.BeginPan(point);
                e.Handled = true;
                return;
            }

            // A press outside the plot area, such as on an axis, disarms interaction so the next
            // wheel scrolls the page.
            SetTrendChartInteractionEnabled(false);
        }

        private void TrendChart_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_isTrendChartInteractionEnabled && IsPointInsideTrendChartPlotArea(e.GetPosition(TrendChart)))
            {
                TrendChart.ZoomAt(e.GetPosition(TrendChart), e.Delta);
                e.Handled = true;
                return;
            }

            SetTrendChartInteractionEnabled(false);
            var parentScrollViewer = FindVisualParent<ScrollViewer>(TrendChart);
            if (parentScrollViewer is null)
            {
                return;
            }

            // Delta is positive when the wheel rolls forward. With a Delta of 120, the offset
            // drops by 120 and the page scrolls up.
            parentScrollViewer.ScrollToVerticalOffset(parentScrollViewer.VerticalOffset - e.Delta);
            // Without Handled, the ancestor ScrollViewer's own wheel handling would scroll a
            // second time.
            e.Handled = true;
        }

        private void TrendChart_MouseMove(object sender, MouseEventArgs e)
        {
            // The button state is checked as well, so moving without the left button held never
            // pans.
            if (TrendChart.IsPanning && e.LeftButton == MouseButtonState.Pressed)
            {
                TrendChart.PanTo(e.GetPosition(TrendChart));
                e.Handled = true;
            }
        }

        private void TrendChart_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (TrendChart.IsPanning)
            {
                TrendChart.EndPan();
                e.Handled = true;
            }
        }

        /// <summary>
        /// EndPan runs unconditionally here, so leaving the chart drops any pan in progress.
        /// </summary>
        private void TrendChart_MouseLeave(object sender, MouseEventArgs e)
        {
            TrendChart.EndPan();
            SetTrendChartInteractionEnabled(false);
        }

        private void GenerateReportButton_Click(object sender, RoutedEventArgs e)
        {
            GenerateReportRequested?.Invoke(sender, e);
        }

        private void SetTrendChartInteractionEnabled(bool isEnabled)
        {
            _isTrendChartInteractionEnabled = isEnabled;
            TrendChart.Cursor = isEnabled ? Cursors.SizeAll : Cursors.Arrow;
        }

        private bool IsPointInsideTrendChartPlotArea(Point point)
        {
            return TrendChart.GetPlotArea().Contains(point);
        }

        /// <summary>
        /// Starts at the child's parent, so the child itself is never returned. It walks up the
        /// visual tree to the nearest ancestor of type T and returns null if it reaches the root
        /// without finding one.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent is not null)
            {
                if (parent is T typedParent)
                {
                    return typedParent;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }
    }
}
