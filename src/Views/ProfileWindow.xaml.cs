/*
 * Fills read-only text fields from the current teacher and, when an absolute http(s) address can
 * be resolved, loads the avatar image from it. A missing current user shows blank fields.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using IxroVex.Models;

namespace IxroVex.Views
{
    /// <summary>当前登录教师的个人资料（只读）。</summary>
    public partial class ProfileWindow : Window
    {
        public ProfileWindow(AppContext ctx)
        {
            InitializeComponent();
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));
            // A missing current user is replaced by an empty TeacherUser, so every field shows "".
            TeacherUser u = ctx.CurrentUser ?? new TeacherUser();
            TxtUsername.Text = u.Username ?? "";
            TxtNickname.Text = u.Nickname ?? "";
            TxtUserId.Text = u.UserId ?? "";
            TxtTel.Text = u.Tel ?? "";
            TxtRole.Text = u.Role ?? "";

            // http(s) 地址原样使用，相对路径拼到 MediaBaseUrl 下；其它情况不显示头像。
            string url = ctx.ResolvePublicDownloadUrl(u.HeadImgUrl);
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A malformed URI or image setup failure is swallowed and leaves the avatar empty
            // instead of failing the window.
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(url, UriKind.Absolute);
                // OnLoad caches the whole image in memory once loaded, so the bitmap keeps no
                // stream open afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                ImgHead.Source = bmp;
            }
            catch
            {
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
