/*
 * Hosts the reflectance workspace and passes its user actions up to the surrounding view. The
 * standard, sample, opacity black/white, save-opacity and reset-opacity buttons raise bubbling
 * routed events, so any ancestor can handle them without a reference to this panel. The report and
 * export buttons and the embedded history panel surface as plain CLR events. History rename and
 * delete are re-raised with this panel as the sender. The trend chart uses a pan and zoom scheme.
 * A press inside the plot arms interaction and starts a pan, and a double-click resets the view.
 * The wheel zooms while armed and otherwise scrolls the nearest ancestor ScrollViewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Views.Products.Reflectance
{
    public partial class ReflectanceWorkspacePanel : UserControl
    {
        /// <summary>
        /// Bubble routing sends the event from this panel up through each ancestor in turn. A
        /// window can therefore attach a handler with AddHandler or a XAML attribute on any
        /// containing element.
        /// </summary>
        public static readonly RoutedEvent MeasureStandardRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(MeasureStandardRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ReflectanceWorkspacePanel));

        public static readonly RoutedEvent MeasureSampleRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(MeasureSampleRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ReflectanceWorkspacePanel));

        public static readonly RoutedEvent MeasureOpacityBlackRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(MeasureOpacityBlackRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ReflectanceWorkspacePanel));

        public static readonly RoutedEvent MeasureOpacityWhiteRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(MeasureOpacityWhiteRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ReflectanceWorkspacePanel));

        public static readonly RoutedEvent SaveOpacityRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(SaveOpacityRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ReflectanceWorkspacePanel));

        public static readonly RoutedEvent ResetOpacityRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(ResetOpacityRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ReflectanceWorkspacePanel));
        /// <summary>
        /// Armed flag that gates wheel zooming on the trend chart. It changes only through
        /// SetTrendChartInteractionEnabled, so it stays in step with the chart's cursor.
        /// </summary>
        private bool _isTrendChartInteractionEnabled;

        public event RoutedEventHandler? GenerateReportRequested;
        public event RoutedEventHandler? ExportRequested;
        /// <summary>
        /// These two events carry the affected history record as MeasurementRecordData rather than
        /// routed event args.
        /// </summary>
        public event EventHandler<MeasurementRecordData>? HistoryMeasurementNameCommitted;
        public event EventHandler<MeasurementRecordData>? HistoryMeasurementDeleteRequested;

        /// <summary>
        /// The add and remove accessors store handlers in the element's routed-event handler store
        /// rather than in a delegate field. A handler added through this CLR event and one added
        /// with AddHandler on MeasureStandardRequestedEvent therefore sit in the same list.
        /// </summary>
        public event RoutedEventHandler MeasureStandardRequested
        {
            add => AddHandler(MeasureStandardRequestedEvent, value);
            remove => RemoveHandler(MeasureStandardRequestedEvent, value);
        }

        public event RoutedEventHandler MeasureSampleRequested
        {
            add => AddHandler(MeasureSampleRequestedEvent, value);
            remove => RemoveHandler(MeasureSampleRequestedEvent, value);
        }

        public event RoutedEventHandler MeasureOpacityBlackRequested
        {
            add => AddHandler(MeasureOpacityBlackRequestedEvent, value);
            remove => RemoveHandler(MeasureOpacityBlackRequestedEvent, value);
        }

        public event RoutedEventHandler MeasureOpacityWhiteRequested
        {
            add => AddHandler(MeasureOpacityWhiteRequestedEvent, value);
            remove => RemoveHandler(MeasureOpacityWhiteRequestedEvent, value);
        }

        public event RoutedEventHandler SaveOpacityRequested
        {
            add => AddHandler(SaveOpacityRequestedEvent, value);
            remove => RemoveHandler(SaveOpacityRequestedEvent, value);
        }

        public event RoutedEventHandler ResetOpacityRequested
        {
            add => AddHandler(ResetOpacityRequestedEvent, value);
            remove => RemoveHandler(ResetOpacityRequestedEvent, value);
        }

        public ReflectanceWorkspacePanel()
        {
            InitializeComponent();
        }

        private void MeasureStandardButton_Click(object sender, RoutedEventArgs e)
        {
            // The args name only the event, with no source set. RaiseEvent sets the source to this
            // panel, so handlers see the panel rather than the button as the source.
            RaiseEvent(new RoutedEventArgs(MeasureStandardRequestedEvent));
        }

        private void MeasureSampleButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(MeasureSampleRequestedEvent));
        }

        private void MeasureOpacityBlackButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(MeasureOpacityBlackRequestedEvent));
        }

        private void MeasureOpacityWhiteButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(MeasureOpacityWhiteRequestedEvent));
        }

        private void SaveOpacityButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(SaveOpacityRequestedEvent));
        }

        private void ResetOpacityButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(ResetOpacityRequestedEvent));
        }

        private void GenerateReportButton_Click(object sender, RoutedEventArgs e)
        {
            GenerateReportRequested?.Invoke(sender, e);
        }

        /// <summary>
        /// The export button and the history panel's export request feed the same ExportRequested
        /// event. Only the sender tells the two apart.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            ExportRequested?.Invoke(sender, e);
        }

        private void MeasurementHistoryPanel_ExportRequested(object sender, RoutedEventArgs e)
        {
            ExportRequested?.Invoke(sender, e);
        }

        private void MeasurementHistoryPanel_MeasurementNameCommitted(object sender, MeasurementRecordData e)
        {
            // The history panel's sender is replaced with this, so subscribers receive the
            // workspace panel along with the record.
            HistoryMeasurementNameCommitted?.Invoke(this, e);
        }

        private void MeasurementHistoryPanel_DeleteMeasurementRequested(object sender, MeasurementRecordData e)
        {
            HistoryMeasurementDeleteRequested?.Invoke(this, e);
        }

        private void ReflectanceTrendChart_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var point = e.GetPosition(ReflectanceTrendChart);
            // The double-click test comes first so that the second press of a double-click resets
            // the view instead of beginning a pan.
            if (e.ClickCount >= 2 && IsPointInsideTrendChartPlotArea(point))
            {
                ReflectanceTrendChart.ResetView();
                SetTrendChartInteractionEnabled(true);
                e.Handled = true;
                return;
            }

            // Handled is set in this tunnelling handler, so the press does not go on to the
            // chart's own mouse-down handling.
            if (IsPointInsideTrendChartPlotArea(point))
            {
                SetTrendChartInteractionEnabled(true);
                ReflectanceTrendChart.Focus();
                ReflectanceTrendChart.BeginPan(point);
                e.Handled = true;
                return;
            }

            // A press outside the plot area disarms interaction, so a following wheel scrolls the
            // page instead of zooming.
            SetTrendChartInteractionEnabled(false);
        }

        private void ReflectanceTrendChart_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Zooming needs both the armed flag and the pointer inside the plot. Hovering over the
            // chart without first clicking it lets the wheel pass to page scrolling.
            if (_isTrendChartInteractionEnabled && IsPointInsideTrendChartPlotArea(e.GetPosition(ReflectanceTrendChart)))
            {
                ReflectanceTrendChart.ZoomAt(e.GetPosition(ReflectanceTrendChart), e.Delta);
                e.Handled = true;
                return;
            }

            SetTrendChartInteractionEnabled(false);
            var parentScrollViewer = FindVisualParent<ScrollViewer>(ReflectanceTrendChart);
            if (parentScrollViewer is null)
            {
                return;
            }

            // Delta is positive for a forward roll. A Delta of 120 lowers the vertical offset by
            // 120, which moves the page up.
            parentScrollViewer.ScrollToVerticalOffset(parentScrollViewer.VerticalOffset - e.Delta);
            // Marking the event handled stops the ancestor ScrollViewer's own wheel handling from
            // scrolling again.
            e.Handled = true;
        }

        private void ReflectanceTrendChart_MouseMove(object sender, MouseEventArgs e)
        {
            // A pan continues only while the chart reports panning and the left button is still
            // down.
            if (ReflectanceTrendChart.IsPanning && e.LeftButton == MouseButtonState.Pressed)
            {
                ReflectanceTrendChart.PanTo(e.GetPosition(ReflectanceTrendChart));
                e.Handled = true;
            }
        }

        private void ReflectanceTrendChart_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only an active pan consumes the release. Other releases pass on unhandled.
            if (ReflectanceTrendChart.IsPanning)
            {
                ReflectanceTrendChart.EndPan();
                e.Handled = true;
            }
        }

        private void ReflectanceTrendChart_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the chart ends any pan and disarms zooming, so a drag that leaves the chart
            // cannot resume on return.
            ReflectanceTrendChart.EndPan();
            SetTrendChartInteractionEnabled(false);
        }

        private void SetTrendChartInteractionEnabled(bool isEnabled)
        {
            _isTrendChartInteractionEnabled = isEnabled;
            ReflectanceTrendChart.Cursor = isEnabled ? Cursors.SizeAll : Cursors.Arrow;
        }

        private bool IsPointInsideTrendChartPlotArea(Point point)
        {
            return ReflectanceTrendChart.GetPlotArea().Contains(point);
        }

        /// <summary>
        /// Begins at the child's parent and climbs the visual tree to the first ancestor of type T.
        /// It returns null when the root is reached without a match.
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
