/*
 * Exposes the history list's export, delete and name-editing interactions as plain CLR events on
 * the panel. Each private handler passes the inner control's sender and event args on unchanged.
 * The subscriber therefore sees the clicked text or text box rather than the panel, and can set
 * Handled on the original args.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace 光泽度Pro.Views.Common
{
    public partial class GlossHistoryPanel : UserControl
    {
        public GlossHistoryPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Unlike routed events, these reach only handlers attached to this panel instance; with
        /// none attached, the forwarding handlers do nothing.
        /// </summary>
        public event RoutedEventHandler ExportRequested;
        public event MouseButtonEventHandler MeasurementNameClicked;
        public event KeyEventHandler MeasurementNameEditKeyDown;
        public event RoutedEventHandler MeasurementNameEditLostFocus;
        public event RoutedEventHandler DeleteMeasurementRequested;

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            ExportRequested?.Invoke(sender, e);
        }

        private void MeasurementNameText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MeasurementNameClicked?.Invoke(sender, e);
        }

        private void MeasurementNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            MeasurementNameEditKeyDown?.Invoke(sender, e);
        }

        private void MeasurementNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            MeasurementNameEditLostFocus?.Invoke(sender, e);
        }

        private void DeleteMeasurementButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteMeasurementRequested?.Invoke(sender, e);
        }
    }
}
