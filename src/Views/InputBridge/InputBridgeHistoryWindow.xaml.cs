/*
 * Refills the grid from LoadHistory each time the window is activated, so refocusing it also shows
 * sends made since it opened.
 */
using System.Windows;
using 光泽度Pro.ViewModel.InputBridge;

namespace 光泽度Pro.Views.InputBridge
{
    /// <summary>
    /// 输入桥发送历史（最新的在前），每次激活窗口时重新读取。
    /// </summary>
    public partial class InputBridgeHistoryWindow : Window
    {
        public InputBridgeHistoryWindow(InputBridgeViewModel viewModel)
        {
            InitializeComponent();
            Activated += (_, _) => HistoryGrid.ItemsSource = viewModel.LoadHistory();
        }
    }
}
