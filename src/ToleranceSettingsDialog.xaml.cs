/*
 * Edits the 20°, 60° and 85° tolerances in a modal window and shows the current standard
 * measurement beside them for reference. The constructor seeds the three properties and text boxes
 * from the caller's values. OK replaces all three only when every box parses, and Cancel leaves
 * the seeded values in place.
 */
using System.Windows;
using 光泽度Pro.ViewModel;

namespace 光泽度Pro
{
    public partial class ToleranceSettingsDialog : Window
    {
        /// <summary>
        /// Used only for the language choice, the standard values and the error dialog text.
        /// </summary>
        private readonly MainViewModel _viewModel;

        /// <summary>
        /// These hold the passed-in values until OK parses successfully; Cancel or closing the
        /// window leaves them unchanged.
        /// </summary>
        public double Tolerance20 { get; private set; }
        public double Tolerance60 { get; private set; }
        public double Tolerance85 { get; private set; }

        public ToleranceSettingsDialog(MainViewModel viewModel, double tol20, double tol60, double tol85)
        {
            InitializeComponent();
            _viewModel = viewModel;
            Tolerance20 = tol20;
            Tolerance60 = tol60;
            Tolerance85 = tol85;
            
            // 设置语言
            Title = viewModel.CurrentLanguage == "zh" ? "容差设置" : "Tolerance Settings";
            // Any language code other than "zh" gets English text.
            if (viewModel.CurrentLanguage == "zh")
            {
                PromptText.Text = "设置各角度的容差范围，测量值超出标准值±容差范围将判定为不合格";
                OkButton.Content = "确定";
                CancelButton.Content = "取消";
            }
            else
            {
                PromptText.Text = "Set tolerance range for each angle. Values outside standard±tolerance will be marked as failed.";
                OkButton.Content = "OK";
                CancelButton.Content = "Cancel";
            }
            
            // 设置输入框
            TextBox20.Text = tol20.ToString("F1");
            // "F1" rounds to one decimal in the current culture, so a tolerance of 2.46 is shown
            // as "2.5". Pressing OK without editing then stores 2.5, not 2.46.
            TextBox60.Text = tol60.ToString("F1");
            TextBox85.Text = tol85.ToString("F1");
            
            // 显示标准值
            if (viewModel.StandardMeasurement != null)
            {
                // Without a standard measurement, these labels keep their markup defaults.
                Standard20Text.Text = viewModel.StandardMeasurement.Angle20.ToString("F1");
                Standard60Text.Text = viewModel.StandardMeasurement.Angle60.ToString("F1");
                Standard85Text.Text = viewModel.StandardMeasurement.Angle85.ToString("F1");
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The three boxes are parsed with the current culture and the default number styles,
            // which allow group separators and exponents. There is no range check, so a negative
            // value is accepted. The parses are all-or-nothing: a single bad box leaves all three
            // properties unchanged.
            if (double.TryParse(TextBox20.Text, out double tol20) &&
                double.TryParse(TextBox60.Text, out double tol60) &&
                double.TryParse(TextBox85.Text, out double tol85))
            {
                Tolerance20 = tol20;
                Tolerance60 = tol60;
                Tolerance85 = tol85;
                DialogResult = true;
                Close();
            }
            else
            {
                // The dialog stays open after this message so the user can correct the input.
                ConfirmDialog.ShowMessage(this, 
                    _viewModel.CurrentLanguage == "zh" ? "输入错误" : "Input Error", 
                    _viewModel.CurrentLanguage == "zh" ? "请输入有效的数值" : "Please enter valid numbers", 
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    _viewModel.CurrentLanguage == "zh" ? "知道了" : "OK");
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Returns false with the constructor values still in the properties.
            DialogResult = false;
            Close();
        }
    }
}
