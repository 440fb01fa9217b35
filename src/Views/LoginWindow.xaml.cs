/*
 * Signs a teacher in with account and password, or through the QR dialog, then fetches the class
 * list as a last step before replacing itself with DesktopWindow. Awaits use
 * ConfigureAwait(false), so every control update is sent back through Dispatcher.InvokeAsync. On
 * failure the status line shows the message and the inputs are re-enabled.
 */
using System;
using System.Windows;
using IxroVex.Models;

namespace IxroVex.Views
{
    public partial class LoginWindow : Window
    {
        private readonly AppContext _ctx;

        public LoginWindow(AppContext ctx)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            TxtAccount.Text = "";
            TxtPassword.Password = "";
            Loaded += async (_, __) => await System.Threading.Tasks.Task.Delay(500);
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            await DoLoginAsync();
        }

        private async System.Threading.Tasks.Task DoLoginAsync()
        {
            string account = (TxtAccount.Text ?? "").Trim();
            string password = TxtPassword.Password ?? "";
            // The account is trimmed but the password is sent exactly as typed.
            if (account == "" || password == "")
            {
                SetStatus("请输入账号和密码");
                return;
            }

            SetBusyUi(true, "正在登录...");
            try
            {
                (TeacherUser user, string token, string error) = await _ctx.Php.LoginAsync(account, password).ConfigureAwait(false);
                // A null error means success; an empty or blank error still means failure and is
                // shown as a generic message.
                if (error != null)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        SetStatus(string.IsNullOrWhiteSpace(error) ? "登录失败" : error);
                        SetBusyUi(false);
                    });
                    return;
                }

                // 验证成功后，把 token 写入 AppContext 供主界面使用。
                await Dispatcher.InvokeAsync(() =>
                {
                    // The login is stored before the class fetch, so the client's token delegate
                    // already returns the new token during that fetch.
                    _ctx.SetLogin(user, token);
                    SetBusyUi(true, "加载班级...");
                });
                await NavigateAfterTokenOkAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus(ex.Message);
                    SetBusyUi(false);
                });
            }
        }

        /// <summary>
        /// 令牌已写入 AppContext 后的公用后续：拉班级、再跳主界面。
        /// </summary>
        private async System.Threading.Tasks.Task NavigateAfterTokenOkAsync()
        {
            (System.Collections.Generic.List<ClassItem> classes, string err2) = await _ctx.Php.GetMyClassesAsync().ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                SetBusyUi(false);
                // If the class fetch fails, the login stays stored in the context but the window
                // remains on the login screen.
                if (err2 != null)
                {
                    SetStatus(err2);
                    return;
                }

                DesktopWindow win = new DesktopWindow(_ctx);
                Application.Current.MainWindow = win;
                win.Show();
                Close();
            });
        }

        private void BtnQrLogin_Click(object sender, RoutedEventArgs e)
        {
            QrLoginDialog dlg = new QrLoginDialog(_ctx) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                SetBusyUi(true, "加载班级...");
                // A true result means the dialog has already stored the user and token.
                NavigateAfterTokenOkAsync();
            }
        }

        private void SetBusyUi(bool busy, string loadingText = null)
        {
            BtnLogin.IsEnabled = !busy;
            TxtAccount.IsEnabled = !busy;
            TxtPassword.IsEnabled = !busy;
            BtnQrLogin.IsEnabled = !busy;
            // The loading text is shown only when going busy; clearing busy leaves the current
            // status, such as an error set just before.
            if (busy && !string.IsNullOrEmpty(loadingText))
            {
                TxtStatus.Text = loadingText;
            }
        }

        private void SetStatus(string text) { TxtStatus.Text = text ?? ""; }
    }
}
