/*
 * Lets the user send, delete or clear entries of an input-bridge queue, shown in a grid bound to a
 * shared view model. Sending is passed to the view model in three scopes: the grid selection,
 * every queue item, or only items whose result counts as OK. Deleting and clearing also go through
 * the view model, which holds the queue collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using 光泽度Pro.ViewModel.InputBridge;
using 光泽度Pro.Core.InputBridge.Models;

namespace 光泽度Pro.Views.InputBridge
{
    public partial class InputBridgeQueueWindow : Window
    {
        private readonly InputBridgeViewModel _viewModel;

        public InputBridgeQueueWindow(InputBridgeViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        private async void SendSelected_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.SendQueuedItemsAsync(GetSelectedItems());
        }

        private async void SendAll_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.SendQueuedItemsAsync(_viewModel.QueueItems);
        }

        private async void SendOk_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.SendQueuedItemsAsync(_viewModel.QueueItems.Where(IsOk));
        }

        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // Works on a copied list of the selected rows, so removing items, which may change the
            // grid's selection, does not alter the sequence being iterated.
            foreach (var item in GetSelectedItems().ToList())
            {
                _viewModel.RemoveQueueItem(item);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            var result = ConfirmDialog.ShowMessage(
                this,
                "清空队列",
                "确认清空当前队列？",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                "清空",
                "取消",
                true);

            // Only an explicit Yes clears the queue; any other result leaves it unchanged.
            if (result == MessageBoxResult.Yes)
            {
                _viewModel.ClearQueue();
            }
        }

        private IEnumerable<InputBridgeQueueItem> GetSelectedItems()
        {
            return QueueGrid.SelectedItems.OfType<InputBridgeQueueItem>().ToList();
        }

        private static bool IsOk(InputBridgeQueueItem item)
        {
            // Case-insensitive match on two accepted words: "ok" and "PASS" count, while "NG" and
            // a null Result do not.
            return string.Equals(item.Result, "OK", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.Result, "pass", StringComparison.OrdinalIgnoreCase);
        }
    }
}
