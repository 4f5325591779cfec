/*
 * Edits input-bridge settings live on a shared view model and rolls them back unless the dialog is
 * confirmed. A snapshot is taken at construction, before any binding can change values. Closing
 * with a DialogResult other than true, including through the title bar, reapplies that snapshot.
 * While the dialog is open, most view-model property changes re-render a preview for a fixed
 * context, and a one-second dispatcher timer keeps foreground-window details current so the user
 * can pick the current window or process as the send target. Closing stops the timer and detaches
 * the handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Threading;
using 光泽度Pro.ViewModel.InputBridge;
using 光泽度Pro.Core.InputBridge.Models;

namespace 光泽度Pro.Views.InputBridge
{
    public partial class InputBridgeSettingsDialog : Window
    {
        private readonly InputBridgeViewModel _viewModel;
        private readonly InputBridgeContext _previewContext;
        private readonly InputBridgeSettingsData _originalSettings;
        private readonly DispatcherTimer _foregroundWindowTimer;

        public InputBridgeSettingsDialog(InputBridgeViewModel viewModel, InputBridgeContext previewContext)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _previewContext = previewContext;
            _originalSettings = viewModel.CreateSettingsSnapshot();
            DataContext = viewModel;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            viewModel.RefreshPreview(_previewContext);
            // Called once at the start so window details show before the first timer tick a second
            // later.
            viewModel.RefreshForegroundWindowInfo();
            _foregroundWindowTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _foregroundWindowTimer.Tick += ForegroundWindowTimer_Tick;
            _foregroundWindowTimer.Start();
            Closed += InputBridgeSettingsDialog_Closed;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // PreviewText and LastStatusText are skipped, so that if the refresh itself updates
            // them, it cannot set off another refresh of its own.
            if (e.PropertyName != nameof(InputBridgeViewModel.PreviewText)
                && e.PropertyName != nameof(InputBridgeViewModel.LastStatusText))
            {
                _viewModel.RefreshPreview(_previewContext);
            }
        }

        private void InputBridgeSettingsDialog_Closed(object sender, EventArgs e)
        {
            _foregroundWindowTimer.Stop();
            _foregroundWindowTimer.Tick -= ForegroundWindowTimer_Tick;
            // The view model is passed in and can outlive the dialog. Leaving this handler
            // subscribed would keep the dialog reachable and keep refreshing previews after it
            // closes.
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            if (DialogResult != true)
            {
                _viewModel.ApplySettings(_originalSettings);
            }
        }

        private void ForegroundWindowTimer_Tick(object? sender, EventArgs e)
        {
            _viewModel.RefreshForegroundWindowInfo();
        }

        private void UseTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Each template button carries its template text in Tag; a missing or non-string Tag
            // leaves the setting unchanged.
            if (sender is Button button && button.Tag is string template)
            {
                _viewModel.OutputTemplate = template;
            }
        }

        private void UseHttpBodyTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string template)
            {
                _viewModel.HttpBodyTemplate = template;
            }
        }

        private void UseTcpTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string template)
            {
                _viewModel.TcpPayloadTemplate = template;
            }
        }

        private void ApplyProfile_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ApplySelectedProfile();
            _viewModel.RefreshPreview(_previewContext);
        }

        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SaveCurrentAsProfile();
        }

        private void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.DeleteSelectedProfile();
        }

        private void UseCurrentWindow_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.UseCurrentForegroundWindowAsTarget();
        }

        private void UseCurrentProcess_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.UseCurrentForegroundProcessAsTarget();
        }

        private void BrowseCsv_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "CSV 文件 (*.csv)|*.csv",
                Title = "选择 CSV 输出文件",
                FileName = "input_bridge_output.csv"
            };

            // Choosing a file only sets the path; cancelling keeps the previous one.
            if (dialog.ShowDialog(this) == true)
            {
                _viewModel.CsvFilePath = dialog.FileName;
            }
        }

        private async void TestSend_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.SendAsync(_previewContext, false);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with true, so the Closed handler keeps the edited settings.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Restores the snapshot before closing; the Closed handler then sees false and applies
            // it again.
            _viewModel.ApplySettings(_originalSettings);
            DialogResult = false;
        }
    }
}
