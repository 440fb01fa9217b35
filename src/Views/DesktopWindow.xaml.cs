/*
 * Shows the signed-in teacher's classes as tiles, loaded through the PHP client when the window
 * loads, and opens class, profile and extend-class dialogs from it. Closing the window only hides
 * it and shows a floating logo that brings it back. Only logout sets _allowClose, closes the logo
 * and really closes the window, handing MainWindow to a new login window first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxroVex.Models;

namespace IxroVex.Views
{
    public partial class DesktopWindow : Window
    {
        private readonly AppContext _ctx;
        private List<ClassItem> _classes = new List<ClassItem>();
        /// <summary>
        /// Set only by logout; until then the Closing handler cancels every close.
        /// </summary>
        private bool _allowClose;
        private FloatingLogoWindow _floatingLogo;

        public DesktopWindow(AppContext ctx)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            TxtUser.Text = _ctx.CurrentUser == null ? "" : "当前登录：" + _ctx.CurrentUser.Username + "（" + _ctx.CurrentUser.Role + "）";
            Closing += DesktopWindow_Closing;
            Loaded += async (_, __) => await LoadClassesAsync();
        }

        private void DesktopWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_allowClose)
            {
                return;
            }

            e.Cancel = true;
            Hide();
            EnsureFloatingLogo();
            _floatingLogo.PositionAtRightCenter();
            _floatingLogo.Show();
            _floatingLogo.Activate();
            _floatingLogo.Topmost = true;
        }

        private void EnsureFloatingLogo()
        {
            // The logo is created once and reused across hide and restore; logout closes it and
            // clears the field.
            if (_floatingLogo != null)
            {
                return;
            }

            _floatingLogo = new FloatingLogoWindow();
            _floatingLogo.RestoreRequested += FloatingLogo_RestoreRequested;
        }

        private void FloatingLogo_RestoreRequested(object sender, EventArgs e)
        {
            _floatingLogo?.Hide();
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Toggling Topmost brings the window to the front without leaving it always on top.
            Topmost = true;
            Topmost = false;
        }

        private async System.Threading.Tasks.Task LoadClassesAsync()
        {
            SetStatus("正在加载班级...");
            try
            {
                (var list, string err) = await _ctx.Php.GetMyClassesAsync();
                // On an error the previous tiles stay and only the status shows the message; a
                // null list counts as empty.
                if (err != null)
                {
                    SetStatus(err);
                    return;
                }

                _classes = list ?? new List<ClassItem>();
                ItemsClasses.ItemsSource = _classes.Select(c => new ClassVm(c)).ToList();
                SetStatus(_classes.Count == 0 ? "暂无班级" : $"已加载 {_classes.Count} 个班级");
            }
            catch (Exception ex)
            {
                // Exceptions end here as status text, because the Loaded handler that awaits this
                // has no caller to catch them.
                SetStatus(ex.Message);
            }
        }

        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            _allowClose = true;
            _floatingLogo?.Close();
            _floatingLogo = null;
            _ctx.ClearLogin();
            LoginWindow login = new LoginWindow(_ctx);
            // MainWindow must point at the new window before Close, because the app shuts down
            // when its main window closes.
            Application.Current.MainWindow = login;
            login.Show();
            Close();
        }

        private void BtnExtraclass_Click(object sender, RoutedEventArgs e)
        {
            new ExtendClassWindow(_ctx) { Owner = this }.ShowDialog();
        }

        private void BtnProfile_Click(object sender, RoutedEventArgs e)
        {
            new ProfileWindow(_ctx) { Owner = this }.ShowDialog();
        }

        private void ClassTile_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn))
            {
                return;
            }

            // The clicked tile's Tag is expected to hold its ClassVm; any other sender or Tag is
            // ignored.
            ClassVm vm = btn.Tag as ClassVm;
            if (vm == null)
            {
                return;
            }

            new ClassWindow(_ctx, vm.Model) { Owner = this }.ShowDialog();
        }

        private void SetStatus(string text) { TxtStatus.Text = text ?? ""; }

        private sealed class ClassVm
        {
            public ClassItem Model { get; }
            public string Title => Model.Title ?? "";
            /// <summary>
            /// An IsAdmin value of 1 shows the fixed head-teacher label; otherwise the subject is
            /// shown, or nothing when the subject is blank.
            /// </summary>
            public string TagText => Model.IsAdmin == 1 ? "班主任" : (string.IsNullOrWhiteSpace(Model.Subject) ? "" : Model.Subject);
            public ClassVm(ClassItem model) { Model = model; }
        }
    }
}
