/*
 * Hosts device refresh and connect buttons that pass their clicks upward as bubbling routed
 * events, and opens or closes a device-list expander itself. Each button click raises
 * RefreshRequested or ConnectRequested with the panel as source, so any ancestor element can
 * handle it without holding a reference to the panel. The expander is toggled by a preview mouse
 * handler that reacts only to presses near its top edge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace 光泽度Pro.Views.Common
{
    public partial class DeviceConnectionPanel : UserControl
    {
        public static readonly RoutedEvent RefreshRequestedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(RefreshRequested),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(DeviceConnectionPanel));

        public static readonly RoutedEvent ConnectRequestedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(ConnectRequested),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(DeviceConnectionPanel));

        public DeviceConnectionPanel()
        {
            InitializeComponent();
        }

        public event RoutedEventHandler RefreshRequested
        {
            add => AddHandler(RefreshRequestedEvent, value);
            remove => RemoveHandler(RefreshRequestedEvent, value);
        }

        public event RoutedEventHandler ConnectRequested
        {
            add => AddHandler(ConnectRequestedEvent, value);
            remove => RemoveHandler(ConnectRequestedEvent, value);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(RefreshRequestedEvent, this));
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(ConnectRequestedEvent, this));
        }

        private void MyDevicesExpander_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Expander expander)
            {
                return;
            }

            // 只允许顶部展示区触发展开/收起，避免点击设备名称或扫描按钮时误关闭列表
            var point = e.GetPosition(expander);
            // Positions are relative to the expander's top-left corner. A press at Y = 20 toggles
            // it, while a press at Y = 50 returns here unhandled, so the press reaches the
            // controls inside.
            if (point.Y > 34)
            {
                return;
            }

            expander.IsExpanded = !expander.IsExpanded;
            expander.InvalidateMeasure();
            InvalidateMeasure();
            // Marking the preview event handled also marks the paired bubbling press, so the
            // controls inside do not act on it as well.
            e.Handled = true;
        }
    }
}
