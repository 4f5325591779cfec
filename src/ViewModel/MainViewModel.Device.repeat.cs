// 重复成员：MainViewModel.Device.cs 原第 579-633 行，另一代码库的副本，与保留的成员同名；项目不编译此文件（见 README）。
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using 光泽度Pro.Core.Services;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;

namespace 光泽度Pro.ViewModel
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Turns one gloss reading into a history row and shows it in the current cards and QC
        /// views. It can also export the row and feed the remote tolerance test. It then ends the
        /// pending measure command. White-board and black-board readings are ignored.
        /// </summary>
        public void Receive(GlossDataMessage message)
        {
            // The work is put in a delegate so it can run on the WPF dispatcher, because it
            // changes bound collections.
            Action handleMessage = () =>
            {
                // Board readings return before CompleteCommand and FinishMeasureCommand are
                // reached, so they leave the pending command open.
                if (message.SampleKind is MeasurementSampleKind.WhiteBoard or MeasurementSampleKind.BlackBoard) return;
                _deviceMeasureHistory.CompleteCommand(_lastV3SendTime);
                // Each NaN angle becomes null, so an angle the device did not report is stored as
                // missing instead of as a number.
                var item = new MeasureItem
                {
                    DateTime = DateTime.Now.ToString("HH:mm:ss"),
                    Angle60 = double.IsNaN(message.Gloss60) ? (double?)null : message.Gloss60,
                    Angle20 = double.IsNaN(message.Gloss20) ? (double?)null : message.Gloss20,
                    Angle85 = double.IsNaN(message.Gloss85) ? (double?)null : message.Gloss85
                };
                ApplyV3HistoryCapabilities(item);

                var measuredAngles = GetV3AvailableAngles(item);
                // When no angle is left after the capabilities are applied, the pending V3 state
                // is cleared and the command is finished without adding a row.
                if (measuredAngles.Count == 0)
                {
                    _pendingV3Measurement = null;
                    _pendingV3Angles.Clear();
                    FinishMeasureCommand();
                    return;
                }

                item.AngleText = FormatAnglesValue(measuredAngles);
                item.SortValuesText = BuildSortValuesText(measuredAngles);

                UpdateCurrentMeasurementCards(item);
                // Inserting at index 0 keeps the history newest first.
                DeviceHistoryItems.Insert(0, item);
                RefreshCommonQcViewModels();

                if (_deviceHistory.IsExportFolderSelected)
                {
                    // The returned tasks are discarded, so this handler does not wait for the
                    // export writes to finish.
                    _ = _deviceHistory.AppendMeasureAsync(BuildDeviceExportMeasurements(item));
                    if (IsPaperProject(ActiveProject))
                    {
                        _ = WritePaperProjectMeasureCsvAsync(item);
                    }
                }
                if (ShouldMatchRemoteTestResultAngles(item, measuredAngles))
                {
                    _remoteAngleToleranceTestController.HandleMeasurement(item);
                }

                FinishMeasureCommand();
            };

            // When Application.Current is null, the handler runs on the calling thread. Otherwise
            // Invoke blocks the caller until the dispatcher has run it.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                handleMessage();
                return;
            }
            dispatcher.Invoke(handleMessage);
        }
    }
}
