/*
 * Routes the window's buttons to the shared MainViewModel. Send is awaited on the view model.
 * Pause and emergency stop change the InputBridge state and then save the settings straight away.
 * The queue, history and settings buttons only raise events, so opening those windows is left to
 * whoever subscribes.
 */
using System;
using System.Windows;
using 光泽度Pro.ViewModel;

namespace 光泽度Pro.Views.InputBridge
{
    /// <summary>
    /// 置顶的输入桥悬浮窗：运行状态、发送/暂停/紧急停止，以及打开队列、历史和设置。
    /// </summary>
    public partial class InputBridgeFloatingWindow : Window
    {
        private readonly MainViewModel _viewModel;

        public event EventHandler? SettingsRequested;
        public event EventHandler? HistoryRequested;
        public event EventHandler? QueueRequested;

        public InputBridgeFloatingWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            // XAML bindings resolve against InputBridge rather than the whole MainViewModel, while
            // the handlers keep _viewModel for sending and saving.
            DataContext = viewModel.InputBridge;
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.SendCurrentInputBridgeDataAsync();
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            // Reads the current IsPaused and passes its opposite, so each click flips the state,
            // and the save that follows stores the new value.
            _viewModel.InputBridge.SetPaused(!_viewModel.InputBridge.IsPaused);
            _viewModel.SaveInputBridgeSettings();
        }

        private void EmergencyStop_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.InputBridge.EmergencyStop();
            _viewModel.SaveInputBridgeSettings();
        }

        private void Queue_Click(object sender, RoutedEventArgs e)
        {
            QueueRequested?.Invoke(this, EventArgs.Empty);
        }

        private void History_Click(object sender, RoutedEventArgs e)
        {
            HistoryRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            SettingsRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
