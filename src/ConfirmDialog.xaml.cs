/*
 * Shows a modal replacement for a message box and reports the outcome as a MessageBoxResult. The
 * constructors fill in the title and message and pick a default result from the button set. They
 * then label the buttons and colour the icon and the primary button. The click handlers later
 * overwrite Result and close the window. ShowMessage wraps construction and ShowDialog so callers
 * can use it like MessageBox.Show, while the short constructor serves yes/no delete prompts.
 */
using System.Windows;
using System.Windows.Media;

namespace 光泽度Pro
{
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// Copied from the default result, so the close button gives the same answer as never
        /// choosing at all.
        /// </summary>
        private readonly MessageBoxResult _closeResult;
        private readonly MessageBoxResult _primaryResult;
        private readonly MessageBoxResult _secondaryResult;

        /// <summary>
        /// Starts at the GetDefaultResult value and changes only in the click handlers, so a window
        /// closed any other way still reports that default.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        /// <summary>
        /// True only for OK or Yes. With OK-only buttons the default is OK, so even the close
        /// button counts as confirmed.
        /// </summary>
        public bool IsConfirmed =>
            Result == MessageBoxResult.OK || Result == MessageBoxResult.Yes;

        /// <summary>
        /// The confirm text labels the primary Yes button, and the secondary button keeps its
        /// default label. isDestructive makes the destructive palette override the Warning image.
        /// </summary>
        public ConfirmDialog(
            string title,
            string message,
            string confirmButtonText = "确认删除")
            : this(
                title,
                message,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                confirmButtonText,
                null,
                true)
        {
        }

        public ConfirmDialog(
            string title,
            string message,
            MessageBoxButton buttons,
            MessageBoxImage image,
            string? primaryButtonText = null,
            string? secondaryButtonText = null,
            bool isDestructive = false)
        {
            InitializeComponent();

            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;

            // For YesNo this is No, so the dialog answers No unless the primary button is pressed.
            Result = GetDefaultResult(buttons);
            _closeResult = Result;

            (_primaryResult, _secondaryResult) = ConfigureButtons(buttons, primaryButtonText, secondaryButtonText);
            ConfigureAccent(image, isDestructive);
        }

        public static MessageBoxResult ShowMessage(
            Window? owner,
            string title,
            string message,
            MessageBoxButton buttons,
            MessageBoxImage image,
            string? primaryButtonText = null,
            string? secondaryButtonText = null,
            bool isDestructive = false)
        {
            // The owner falls back to the application's main window, and to none when there is no
            // current Application.
            var dialog = new ConfirmDialog(
                title,
                message,
                buttons,
                image,
                primaryButtonText,
                secondaryButtonText,
                isDestructive)
            {
                Owner = owner ?? Application.Current?.MainWindow
            };

            dialog.ShowDialog();
            // Returns the MessageBoxResult rather than ShowDialog's bool, because the bool cannot
            // tell No from Cancel.
            return dialog.Result;
        }

        private (MessageBoxResult Primary, MessageBoxResult Secondary) ConfigureButtons(
            MessageBoxButton buttons,
            string? primaryButtonText,
            string? secondaryButtonText)
        {
            // YesNoCancel gets the same two buttons as YesNo, so its Cancel is reachable only
            // through the close button. Unrecognised values are handled like OK.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    SecondaryButton.Visibility = Visibility.Collapsed;
                    PrimaryButton.Content = primaryButtonText ?? "确定";
                    return (MessageBoxResult.OK, MessageBoxResult.OK);

                case MessageBoxButton.OKCancel:
                    SecondaryButton.Content = secondaryButtonText ?? "取消";
                    PrimaryButton.Content = primaryButtonText ?? "确定";
                    return (MessageBoxResult.OK, MessageBoxResult.Cancel);

                case MessageBoxButton.YesNo:
                case MessageBoxButton.YesNoCancel:
                    SecondaryButton.Content = secondaryButtonText ?? "否";
                    PrimaryButton.Content = primaryButtonText ?? "是";
                    return (MessageBoxResult.Yes, MessageBoxResult.No);

                default:
                    SecondaryButton.Visibility = Visibility.Collapsed;
                    PrimaryButton.Content = primaryButtonText ?? "确定";
                    return (MessageBoxResult.OK, MessageBoxResult.OK);
            }
        }

        private void ConfigureAccent(MessageBoxImage image, bool isDestructive)
        {
            string background;
            string icon;
            string accent;
            string markText;

            // A destructive prompt ignores the image and uses the same palette as Error.
            if (isDestructive)
            {
                background = "#FEF2F2";
                icon = "#DC2626";
                accent = "#EF4444";
                markText = "!";
            }
            else
            {
                (background, icon, accent, markText) = image switch
                {
                    MessageBoxImage.Error => ("#FEF2F2", "#DC2626", "#EF4444", "!"),
                    MessageBoxImage.Question => ("#EFF6FF", "#2563EB", "#2563EB", "?"),
                    MessageBoxImage.Warning => ("#FFFBEB", "#D97706", "#F59E0B", "!"),
                    _ => ("#EFF6FF", "#2563EB", "#2563EB", "i")
                };
            }

            IconBorder.Background = BrushFrom(background);
            IconText.Foreground = BrushFrom(icon);
            IconText.Text = markText;
            PrimaryButton.Background = BrushFrom(accent);
            PrimaryButton.BorderBrush = BrushFrom(accent);
        }

        private static MessageBoxResult GetDefaultResult(MessageBoxButton buttons)
        {
            // Cancel or No is the default wherever the set offers one; an unrecognised set gives
            // None.
            return buttons switch
            {
                MessageBoxButton.OK => MessageBoxResult.OK,
                MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
                MessageBoxButton.YesNo => MessageBoxResult.No,
                MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                _ => MessageBoxResult.None
            };
        }

        private static SolidColorBrush BrushFrom(string color)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            Result = _primaryResult;
            // Setting DialogResult to true makes ShowDialog return true; Result carries the finer
            // answer.
            DialogResult = true;
            Close();
        }

        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            Result = _secondaryResult;
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Reports the default captured at construction, e.g. No for YesNo or Cancel for
            // OKCancel.
            Result = _closeResult;
            DialogResult = false;
            Close();
        }
    }
}
