/*
 * Shows a WeChat bind ticket and polls a caller-supplied status function until binding is
 * confirmed, the server reports expiry or the ticket's lifetime runs out. On confirmation it sets
 * IsBindingConfirmed and closes itself. The QR image is decoded from the ticket's base64 data URL,
 * and if that gives nothing the raw payload text is shown instead. Polling starts on Loaded and
 * has no cancellation; the flag set on Closed makes it stop after its next await.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using 光泽度Pro.Model;

namespace 光泽度Pro
{
    /// <summary>
    /// 微信小程序绑定：显示绑定二维码（或其内容），轮询绑定状态直到确认、过期或超时。
    /// </summary>
    public partial class WechatBindDialog : Window
    {
        private const int PollIntervalMilliseconds = 2000;

        private readonly WechatBindTicket _ticket;
        private readonly bool _isChinese;
        private readonly Func<Task<AuthOperationResult<WechatBindStatus>>> _pollStatus;
        private bool _isClosed;

        public bool IsBindingConfirmed { get; private set; }

        public WechatBindDialog(WechatBindTicket ticket, bool isChinese, Func<Task<AuthOperationResult<WechatBindStatus>>> pollStatus)
        {
            InitializeComponent();
            _ticket = ticket;
            _isChinese = isChinese;
            _pollStatus = pollStatus;

            Title = isChinese ? "绑定微信小程序" : "Bind WeChat Mini App";
            TitleText.Text = Title;
            HintText.Text = isChinese
                ? "请使用微信扫描二维码，并在小程序中确认绑定。"
                : "Scan the QR code with WeChat and confirm in the mini app.";
            CloseButton.Content = isChinese ? "关闭" : "Close";
            StatusText.Text = isChinese ? "等待扫码确认..." : "Waiting for confirmation...";

            var image = LoadDataUrlImage(ticket.QrDataUrl);
            if (image != null)
            {
                QrImage.Source = image;
            }
            else
            {
                QrImage.Visibility = Visibility.Collapsed;
                PayloadText.Text = ticket.QrPayload;
                PayloadText.Visibility = Visibility.Visible;
            }

            Loaded += async (_, _) => await PollStatusAsync();
            Closed += (_, _) => _isClosed = true;
        }

        private async Task PollStatusAsync()
        {
            // ExpiresIn is in seconds, and zero or less means no deadline. For example, 300 allows
            // at most 150 polls at the 2000 ms interval, and fewer once each request's own time is
            // counted.
            var deadline = _ticket.ExpiresIn > 0 ? DateTime.Now.AddSeconds(_ticket.ExpiresIn) : DateTime.MaxValue;
            while (DateTime.Now < deadline)
            {
                await Task.Delay(PollIntervalMilliseconds);
                if (_isClosed)
                {
                    return;
                }

                var result = await _pollStatus();
                // Checked again because the window can close while the status request is running;
                // a result that arrives after closing is then ignored.
                if (_isClosed)
                {
                    return;
                }

                // A failed poll only shows its message and keeps going, and the deadline still
                // counts down.
                if (!result.IsSuccess || result.Value == null)
                {
                    StatusText.Text = result.Message;
                    continue;
                }

                if (result.Value.IsConfirmed)
                {
                    IsBindingConfirmed = true;
                    Close();
                    return;
                }

                // Server-reported expiry leaves the loop early and ends with the same expired
                // message as the deadline.
                if (result.Value.IsExpired)
                {
                    break;
                }
            }

            StatusText.Text = _isChinese ? "二维码已过期，请关闭后重新绑定。" : "The QR code has expired. Close and try again.";
        }

        private static BitmapImage? LoadDataUrlImage(string dataUrl)
        {
            // Decodes everything after the first "base64," (7 characters, hence index + 7). Input
            // without that marker gives null, so the payload text is shown.
            var index = dataUrl.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return null;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream isn't needed
                // afterwards, and Freeze makes the bitmap read-only.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(Convert.FromBase64String(dataUrl[(index + 7)..]));
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                // Invalid base64 or undecodable image data also gives null and the text fallback.
                return null;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
