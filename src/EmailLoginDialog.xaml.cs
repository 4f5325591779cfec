/*
 * Collects an email address plus a password, a one-time code, or both, depending on which of three
 * modes the user picks. After the dialog closes, the caller reads the values through trimmed
 * read-only properties. The dialog awaits a caller-supplied code-request callback and shows its
 * progress and returned message. Sign-in itself is left to the caller. ApplyMode is the single
 * place that reshapes the panels, labels and toggle buttons for the current Mode.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using 光泽度Pro.Model;

namespace 光泽度Pro
{
    public partial class EmailLoginDialog : Window
    {
        /// <summary>
        /// Called with the trimmed email; the IsSuccess of its result picks the colour of the
        /// status line.
        /// </summary>
        private readonly Func<string, Task<AuthOperationResult>> _requestCodeAsync;

        /// <summary>
        /// Reads the combo box text, so a typed address counts as well as a chosen recent one.
        /// </summary>
        public string Email => EmailComboBox.Text.Trim();

        public string Code => CodeTextBox.Text.Trim();

        public string Password => PasswordBox.Password.Trim();

        public EmailLoginDialogMode Mode { get; private set; }

        public EmailLoginDialog(
            string title,
            string hint,
            Func<string, Task<AuthOperationResult>> requestCodeAsync,
            IEnumerable<string>? recentEmails = null)
        {
            InitializeComponent();
            _requestCodeAsync = requestCodeAsync;
            Title = title;
            TitleText.Text = title;

            // A null list is treated as empty; when entries exist, the first is preselected and
            // becomes Email.
            foreach (var recentEmail in recentEmails ?? Array.Empty<string>())
            {
                EmailComboBox.Items.Add(recentEmail);
            }

            if (EmailComboBox.Items.Count > 0)
            {
                EmailComboBox.SelectedIndex = 0;
            }

            EmailComboBox.Focus();
            // ApplyMode writes the mode's own hint, so the caller's hint is set afterwards to
            // replace it for the first display; any later mode switch overwrites it again.
            ApplyMode();
            HintText.Text = hint;
        }

        private async void RequestCode_Click(object sender, RoutedEventArgs e)
        {
            MessageText.Text = "";

            if (string.IsNullOrWhiteSpace(Email))
            {
                MessageText.Foreground = Brushes.Firebrick;
                MessageText.Text = "请输入邮箱地址";
                EmailComboBox.Focus();
                return;
            }

            MessageText.Foreground = Brushes.DimGray;
            MessageText.Text = "正在发送验证码...";
            // The button stays disabled while the request is awaited, so repeated clicks cannot
            // start overlapping requests. finally re-enables it and clears the wait cursor even
            // when the callback throws.
            RequestCodeButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                var result = await _requestCodeAsync(Email);
                MessageText.Foreground = result.IsSuccess ? Brushes.ForestGreen : Brushes.Firebrick;
                MessageText.Text = result.Message;
            }
            catch (Exception ex)
            {
                // In an async void handler an escaping exception would reach no caller, so
                // failures are shown in the status line instead.
                MessageText.Foreground = Brushes.Firebrick;
                MessageText.Text = "发送验证码失败：" + ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                RequestCodeButton.IsEnabled = true;
            }
        }

        private void PasswordMode_Click(object sender, RoutedEventArgs e)
        {
            Mode = EmailLoginDialogMode.Password;
            ApplyMode();
        }

        private void CodeMode_Click(object sender, RoutedEventArgs e)
        {
            Mode = EmailLoginDialogMode.Code;
            ApplyMode();
        }

        private void SetPasswordMode_Click(object sender, RoutedEventArgs e)
        {
            Mode = EmailLoginDialogMode.SetPassword;
            ApplyMode();
        }

        private void ApplyMode()
        {
            MessageText.Text = "";
            // Code mode hides the password field, and Password mode hides the code field and its
            // request button. SetPassword shows both, so a code and a new password can be entered
            // together.
            PasswordPanel.Visibility = Mode == EmailLoginDialogMode.Code ? Visibility.Collapsed : Visibility.Visible;
            CodePanel.Visibility = Mode == EmailLoginDialogMode.Password ? Visibility.Collapsed : Visibility.Visible;
            RequestCodeButton.Visibility = Mode == EmailLoginDialogMode.Password ? Visibility.Collapsed : Visibility.Visible;
            PasswordLabel.Text = Mode == EmailLoginDialogMode.SetPassword ? "新密码" : "密码";
            SignInButton.Content = Mode == EmailLoginDialogMode.SetPassword ? "设置并登录" : "登录";
            HintText.Text = Mode switch
            {
                EmailLoginDialogMode.Code => "使用邮箱验证码登录，适合首次登录或临时登录。",
                EmailLoginDialogMode.SetPassword => "先获取验证码，验证邮箱后设置新密码。",
                _ => "输入邮箱和密码登录，可同步云端项目和测量数据。"
            };

            ApplyModeButtonState(PasswordModeButton, Mode == EmailLoginDialogMode.Password);
            ApplyModeButtonState(CodeModeButton, Mode == EmailLoginDialogMode.Code);
            ApplyModeButtonState(SetPasswordModeButton, Mode == EmailLoginDialogMode.SetPassword);

            // SetPassword mode moves no focus.
            if (Mode == EmailLoginDialogMode.Code)
            {
                CodeTextBox.Focus();
            }
            else if (Mode == EmailLoginDialogMode.Password)
            {
                PasswordBox.Focus();
            }
        }

        private static void ApplyModeButtonState(System.Windows.Controls.Button button, bool isActive)
        {
            button.Background = isActive
                ? new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB))
                : new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0));
            button.Foreground = isActive
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));
            button.BorderThickness = new Thickness(0);
        }

        private void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // No fields are checked here; the caller reads Email, Code, Password and Mode after
            // ShowDialog returns true.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
