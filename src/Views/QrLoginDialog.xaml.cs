/*
 * Runs a scan-to-login session. It asks the server for a session id, then shows a QR code holding
 * a fixed prefix, that id and the PHP base URL. It polls every two seconds until the server
 * returns a user and token. Success stores the login in the shared context and closes the dialog
 * with a true result. Errors stop polling and leave the message on screen; Cleanup stops the timer
 * and clears the id, so any later tick returns at once.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;

namespace IxroVex.Views
{
    /// <summary>
    /// 教师端二维码扫码登录对话框。
    /// </summary>
    public partial class QrLoginDialog : Window
    {
        private readonly AppContext _ctx;
        private DispatcherTimer _qrTimer;
        private string _qrSid;
        /// <summary>
        /// Set once a login is accepted; after that, ticks, Escape and the close button do nothing.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// Prevents overlapping polls, since one request can take longer than the two-second tick
        /// interval.
        /// </summary>
        private bool _pollBusy;
        /// <summary>
        /// Set in the Closed handler and checked by code that resumes after an await.
        /// </summary>
        private bool _closed;

        public QrLoginDialog(AppContext ctx)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            PreviewKeyDown += OnPreviewKeyDown;
            Closed += (_, __) => { _closed = true; Cleanup(); };
            Loaded += async (_, __) => await InitQrAsync();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_completed) { return; }
            // Setting DialogResult closes the modal dialog with a false result.
            if (e.Key == Key.Escape) { e.Handled = true; Cleanup(); DialogResult = false; }
        }

        private async Task InitQrAsync()
        {
            BtnClose.IsEnabled = true;
            TxtHint.Text = "正在获取二维码…";
            ImgQr.Source = null;
            try
            {
                (string sid, string err) = await _ctx.Php.CreateDesktopScanSessionAsync().ConfigureAwait(false);
                // An error leaves the dialog open showing the message, with no QR code and no
                // polling.
                if (!string.IsNullOrEmpty(err))
                {
                    await Dispatcher.InvokeAsync(() => TxtHint.Text = err);
                    return;
                }

                _qrSid = sid;
                string payload = "AISCHOOL_DESK:" + sid + "\n" + (_ctx.PhpApiBaseUrl ?? "").Trim();
                byte[] pngBytes;
                using (QRCodeGenerator gen = new QRCodeGenerator())
                using (QRCodeData data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q))
                {
                    PngByteQRCode pngCode = new PngByteQRCode(data);
                    // Error correction level Q lets a partly obscured code still scan; 12 is the
                    // pixel size of each module.
                    pngBytes = pngCode.GetGraphic(12);
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    using (MemoryStream ms = new MemoryStream(pngBytes))
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad decodes the image during EndInit, so the stream can be disposed
                        // afterwards, and Freeze makes the bitmap immutable.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();
                        ImgQr.Source = bmp;
                    }
                    TxtHint.Text = "请用「教师端」APP 扫描上方二维码";
                });

                // Polls every 2 seconds on the dialog's dispatcher; ticks run on the UI thread. A
                // dialog closed while the session request was pending starts no polling.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_closed) { return; }
                    _qrTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = TimeSpan.FromSeconds(2) };
                    _qrTimer.Tick += QrTimer_Tick;
                    _qrTimer.Start();
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => TxtHint.Text = ex.Message);
            }
        }

        private async void QrTimer_Tick(object sender, EventArgs e)
        {
            // A cleared id, an accepted login or a poll still in flight skips this tick.
            if (string.IsNullOrWhiteSpace(_qrSid) || _completed || _pollBusy) { return; }
            _pollBusy = true;
            try
            {
                (bool ok, Models.TeacherUser user, string token, string err) =
                    await _ctx.Php.PollDesktopScanAsync(_qrSid).ConfigureAwait(false);
                // A server error stops polling for good; the dialog stays open and shows it.
                if (!string.IsNullOrEmpty(err))
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        Cleanup();
                        TxtHint.Text = err;
                    });
                    return;
                }

                // If the scan is not confirmed yet or the data is incomplete, nothing changes and
                // the next tick asks again.
                if (!ok || user == null || string.IsNullOrWhiteSpace(token))
                {
                    return;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    // Marked completed before DialogResult so Escape or Close cannot overwrite the
                    // true result. A dialog closed while this poll was pending takes no login.
                    if (_closed) { return; }
                    _completed = true;
                    Cleanup();
                    _ctx.SetLogin(user, token);
                    DialogResult = true;
                });
            }
            catch (Exception ex)
            {
                // Exceptions stop polling the same way a server error does.
                await Dispatcher.InvokeAsync(() =>
                {
                    Cleanup();
                    TxtHint.Text = ex.Message;
                });
            }
            finally { _pollBusy = false; }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_completed) { return; }
            Cleanup(); DialogResult = false;
        }

        private void Cleanup()
        {
            // Clearing the id makes any tick already queued return without polling.
            _qrTimer?.Stop();
            _qrTimer = null;
            _qrSid = null;
        }
    }
}
