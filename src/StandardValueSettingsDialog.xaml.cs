/*
 * Reads, edits and writes the gloss standard-tile value on the connected device and then triggers
 * a standard calibration, all through MainViewModel. On Loaded and on Refresh it reads the device
 * value, fills the display and the input box, and gets a backup from GlossStandardValueBackupStore
 * that Use Factory copies back into the input. A write needs a parseable value from 0 to 999 and a
 * ticked confirmation, and it displays the value read back from the device; calibration needs its
 * own confirmation. Every device call is wrapped in SetBusy, which works with the two check boxes
 * to decide which buttons are enabled.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using 光泽度Pro.Core.Products.Gloss;
using 光泽度Pro.ViewModel;

namespace 光泽度Pro
{
    public partial class StandardValueSettingsDialog : Window
    {
        /// <summary>
        /// Supplies the language, the device read, write and calibration calls, and
        /// LastConnectionError for status messages.
        /// </summary>
        private readonly MainViewModel _viewModel;
        private readonly GlossStandardValueBackupStore _backupStore = new GlossStandardValueBackupStore();
        /// <summary>
        /// Stays null until a read succeeds and the backup store returns a backup; while it is
        /// null, Use Factory is disabled and its handler refuses to run.
        /// </summary>
        private GlossStandardValueBackup _factoryBackup;
        /// <summary>
        /// True while a device read, write or calibration is in progress; during that time the
        /// input box and every action button except Close are disabled.
        /// </summary>
        private bool _isBusy;

        public StandardValueSettingsDialog(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            ApplyLanguage();
            // The read waits for Loaded, so the window and the "reading" status text set in
            // ApplyLanguage are on screen while the device is queried.
            Loaded += async (_, _) => await LoadCurrentValueAsync();
        }

        /// <summary>
        /// Any language code other than "zh" falls back to English.
        /// </summary>
        private bool IsChinese => _viewModel.CurrentLanguage == "zh";

        private void ApplyLanguage()
        {
            Title = IsChinese ? "标准板定标值" : "Standard Tile Value";
            WarningText.Text = IsChinese
                ? "重要操作：此值来自标准板证书，写错会影响标准板校准和后续测量修正。写入前请核对证书数值；本机首次读取到的值会保存为恢复值。"
                : "Important: this value comes from the tile certificate. A wrong value affects standard calibration and later measurement correction. Verify the certificate value before writing; the first value read on this PC is saved for restore.";
            DescriptionText.Text = IsChinese
                ? "请输入新标准板证书上的 60° 光泽值。写入成功后，请放好新标准板并执行一次标准板校准。"
                : "Enter the certified 60° gloss value for the new tile. After writing it, place the tile and run standard calibration once.";
            CurrentValueLabel.Text = IsChinese ? "设备当前定标值" : "Current device value";
            NewValueLabel.Text = IsChinese ? "新标准板定标值" : "New standard tile value";
            FactoryValueLabel.Text = IsChinese ? "本机保存的出厂值/恢复值" : "Factory/restore value saved on this PC";
            RefreshButton.Content = IsChinese ? "刷新" : "Refresh";
            RestoreFactoryButton.Content = IsChinese ? "填入出厂值" : "Use Factory";
            CalibrateButton.Content = IsChinese ? "标准板校准" : "Calibrate";
            WriteButton.Content = IsChinese ? "写入设备" : "Write";
            CloseButton.Content = IsChinese ? "关闭" : "Close";
            ConfirmWriteCheckBox.Content = IsChinese
                ? "我已核对证书数值，确认写入设备"
                : "I verified the certificate value and confirm writing it.";
            ConfirmCalibrationCheckBox.Content = IsChinese
                ? "标准板已放好并保持不动"
                : "The standard tile is placed and steady.";
            StatusText.Text = IsChinese ? "正在读取设备当前定标值..." : "Reading current value from device...";
            // Runs before any read, with _isBusy false and _factoryBackup null, so Use Factory
            // starts disabled and Write and Calibrate follow their check boxes.
            UpdateButtonState();
        }

        private async Task LoadCurrentValueAsync()
        {
            // Marking busy before the await disables Refresh and the other buttons, which prevents
            // overlapping device operations.
            SetBusy(true);
            try
            {
                var info = await _viewModel.ReadGlossStandardValueInfoAsync();
                // A null result means the read failed. Only the current-value display is reset to
                // "--"; the input box and any earlier backup keep their previous contents.
                if (info == null)
                {
                    SetStatus(_viewModel.LastConnectionError, true);
                    CurrentValueText.Text = "--";
                    return;
                }

                CurrentValueText.Text = FormatValue(info.StandardValue);
                // The input gets the bare number in the current culture, rounded to at most two
                // decimals (93.456 becomes "93.46"). This matches the first parse attempt in
                // TryGetInputValue.
                StandardValueTextBox.Text = info.StandardValue.ToString("0.##", CultureInfo.CurrentCulture);
                LoadFactoryBackup(info);
                // Both confirmations are cleared after every successful read, so the user must
                // confirm again before writing or calibrating.
                ConfirmWriteCheckBox.IsChecked = false;
                ConfirmCalibrationCheckBox.IsChecked = false;
                SetStatus(IsChinese ? "已读取设备当前定标值。" : "Current device value loaded.", false);
            }
            finally
            {
                // Runs on the early return and on exceptions as well, so the controls are always
                // re-enabled.
                SetBusy(false);
            }
        }

        private void LoadFactoryBackup(GlossStandardValueInfo info)
        {
            try
            {
                // Any exception from the backup store is swallowed here. The dialog stays usable
                // and only the restore feature is switched off.
                _factoryBackup = _backupStore.Ensure(info);
                FactoryValueText.Text = FormatValue(_factoryBackup.FactoryValue);
            }
            catch
            {
                _factoryBackup = null;
                FactoryValueText.Text = IsChinese ? "未能保存恢复值" : "Restore value unavailable";
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadCurrentValueAsync();
        }

        private async void Write_Click(object sender, RoutedEventArgs e)
        {
            // The value is checked before the confirmation. Although Write is disabled until the
            // box is ticked, the handler still checks the box itself.
            if (!TryGetInputValue(out double value))
            {
                SetStatus(IsChinese ? "请输入 0 到 999 之间的有效数值。" : "Enter a valid value between 0 and 999.", true);
                return;
            }

            if (ConfirmWriteCheckBox.IsChecked != true)
            {
                SetStatus(IsChinese ? "请先勾选写入确认。" : "Check the write confirmation first.", true);
                return;
            }

            SetBusy(true);
            try
            {
                SetStatus(IsChinese ? "正在写入设备并回读校验..." : "Writing and verifying device value...", false);
                var result = await _viewModel.WriteGlossStandardValueAsync(value);
                // A write counts as successful only when the device also returned a verified
                // value. Otherwise the view model's error is shown, and SetStatus substitutes
                // generic text if that error is blank.
                if (!result.Success || !result.VerifiedValue.HasValue)
                {
                    SetStatus(_viewModel.LastConnectionError, true);
                    return;
                }

                CurrentValueText.Text = FormatValue(result.VerifiedValue.Value);
                // The input is replaced with the verified read-back value, so it shows what the
                // device stored rather than what was typed.
                StandardValueTextBox.Text = result.VerifiedValue.Value.ToString("0.##", CultureInfo.CurrentCulture);
                // After this, SetBusy(false) in the finally block re-evaluates the buttons, so
                // Write stays disabled until the box is ticked again.
                ConfirmWriteCheckBox.IsChecked = false;
                SetStatus(
                    IsChinese ? "写入成功。请放好新标准板，然后点击“标准板校准”。" : "Write succeeded. Place the new tile, then click Calibrate.",
                    false);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void Calibrate_Click(object sender, RoutedEventArgs e)
        {
            if (ConfirmCalibrationCheckBox.IsChecked != true)
            {
                SetStatus(IsChinese ? "请先确认标准板已放好并保持不动。" : "Confirm the standard tile is placed and steady first.", true);
                return;
            }

            SetBusy(true);
            try
            {
                SetStatus(IsChinese ? "正在执行标准板校准，请保持标准板不动..." : "Running standard calibration. Keep the tile steady...", false);
                var success = await _viewModel.TriggerGlossStandardCalibrationAsync();
                // The confirmation is cleared only on success, so a failed calibration can be
                // retried without ticking the box again.
                if (success)
                {
                    ConfirmCalibrationCheckBox.IsChecked = false;
                }

                SetStatus(success
                    ? (IsChinese ? "标准板校准成功。" : "Standard calibration succeeded.")
                    : _viewModel.LastConnectionError,
                    !success);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Only fills the input box; nothing reaches the device until Write. The write confirmation
        /// is cleared so the filled-in value must be checked first.
        /// </summary>
        private void RestoreFactory_Click(object sender, RoutedEventArgs e)
        {
            if (_factoryBackup == null)
            {
                SetStatus(IsChinese ? "本机还没有保存恢复值，请先读取设备当前定标值。" : "No restore value is saved on this PC. Read the device value first.", true);
                return;
            }

            StandardValueTextBox.Text = _factoryBackup.FactoryValue.ToString("0.##", CultureInfo.CurrentCulture);
            ConfirmWriteCheckBox.IsChecked = false;
            SetStatus(IsChinese
                ? "已填入本机保存的出厂值。核对无误后，请勾选确认并点击“写入设备”。"
                : "Factory value filled in. Verify it, check confirmation, then click Write.", false);
        }

        private void Confirmation_Changed(object sender, RoutedEventArgs e)
        {
            // Keeps the Write and Calibrate buttons in step with their confirmation boxes.
            UpdateButtonState();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private bool TryGetInputValue(out double value)
        {
            var text = StandardValueTextBox.Text.Trim();
            // Tries the current culture first and then the invariant culture. Under a
            // comma-decimal culture, both "93,5" and "93.5" give 93.5. The range is inclusive at 0
            // and 999; NaN and infinity fail the comparisons.
            return (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                    || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                && value >= 0.0 && value <= 999.0;
        }

        private static string FormatValue(double value)
        {
            // Formats with the current culture and up to two decimals, for example 95 becomes "95
            // GU" and 95.1234 becomes "95.12 GU".
            return $"{value:0.##} GU";
        }

        private void SetBusy(bool isBusy)
        {
            _isBusy = isBusy;
            // The input box is locked while busy, so the value cannot change during a write.
            StandardValueTextBox.IsEnabled = !isBusy;
            UpdateButtonState();
        }

        private void UpdateButtonState()
        {
            RefreshButton.IsEnabled = !_isBusy;
            RestoreFactoryButton.IsEnabled = !_isBusy && _factoryBackup != null;
            // Write and Calibrate each need the dialog to be idle and their own confirmation to be
            // ticked.
            WriteButton.IsEnabled = !_isBusy && ConfirmWriteCheckBox.IsChecked == true;
            CalibrateButton.IsEnabled = !_isBusy && ConfirmCalibrationCheckBox.IsChecked == true;
        }

        private void SetStatus(string message, bool isError)
        {
            // A blank message, such as an empty LastConnectionError, is replaced with a generic
            // "did not complete" text.
            StatusText.Text = string.IsNullOrWhiteSpace(message)
                ? (IsChinese ? "操作未完成。" : "The operation did not complete.")
                : message;
            // Uses red for errors and a muted slate grey for normal progress or success.
            StatusText.Foreground = new SolidColorBrush(isError
                ? System.Windows.Media.Color.FromRgb(220, 38, 38)
                : System.Windows.Media.Color.FromRgb(71, 85, 105));
        }
    }
}
