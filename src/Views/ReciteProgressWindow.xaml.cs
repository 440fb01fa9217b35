/*
 * Shows, maximized, every student's progress in one book for one class. LoadAsync loads the book
 * cover first, then fetches the progress rows and turns each into a RowVm with a rounded
 * percentage. It then loads each student photo in turn and binds the grid only after that.
 * Clicking a student card climbs the element tree to that card's RowVm and opens the student's log
 * window as a modal dialog. URL resolution and image download follow the same rules as the book
 * tiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using IxroVex;
using IxroVex.Models;
using IxroVex.Utils;

namespace IxroVex.Views
{
    /// <summary>背诵进度：顶部书封面与书名；学生卡片：头像、姓名、百分比；单击卡片打开该学生在本书下的背诵记录</summary>
    public partial class ReciteProgressWindow : Window
    {
        private readonly AppContext _ctx;
        private readonly ClassItem _classItem;
        private readonly ReciteBookItem _book;

        public ReciteProgressWindow(AppContext ctx, ClassItem classItem, ReciteBookItem book)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _classItem = classItem ?? throw new ArgumentNullException(nameof(classItem));
            _book = book ?? throw new ArgumentNullException(nameof(book));

            // A blank book name falls back to a title built from BookId.
            TxtBookTitle.Text = string.IsNullOrWhiteSpace(_book.Name)
                ? $"图书 #{_book.BookId}"
                : _book.Name;

            WindowState = WindowState.Maximized;
            Loaded += async (_, __) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            SetStatus("正在加载…");
            try
            {
                // The cover is loaded before the progress request; a cover failure returns null
                // instead of throwing, so it does not stop the progress load.
                ImgBookCover.Source = await LoadCoverBitmapAsync(_ctx, _book.Image).ConfigureAwait(true);

                var (rawList, err) = await _ctx.Php.GetClassReciteBookProgressAsync(_classItem.ClassId, _book.BookId);
                // On error the grid stays unbound and only the status shows the message.
                if (err != null)
                {
                    SetStatus(err);
                    return;
                }

                var rows = new List<RowVm>();
                foreach (var r in rawList ?? new List<ReciteBookProgressRow>())
                {
                    // A ContentCount of zero or less gives 0 and avoids a division by zero.
                    // Otherwise Math.Round rounds halves to the even number: 7 of 8 gives 87.5,
                    // shown as 88; 1 of 8 gives 12.5, shown as 12. The value is not capped, so a
                    // RecitedCount above ContentCount gives more than 100.
                    int pct = r.ContentCount <= 0 ? 0 : (int)Math.Round(r.RecitedCount * 100.0 / r.ContentCount);
                    rows.Add(new RowVm
                    {
                        StudentId = r.StudentId,
                        Name = r.Name ?? "",
                        PhotoRaw = r.Photo ?? "",
                        ProgressText = $"{pct}%",
                        ProgressPercent = pct,
                        RecitedCount = r.RecitedCount,
                        ContentCount = r.ContentCount
                    });
                }

                // RowVm raises no change notifications, so every Photo must be set before
                // ItemsSource is assigned, or the cards would not show it. Photos load one at a
                // time on the UI thread.
                foreach (var row in rows)
                {
                    row.Photo = await LoadCoverBitmapAsync(_ctx, row.PhotoRaw).ConfigureAwait(true);
                }

                GridStudents.ItemsSource = rows;
                SetStatus(rows.Count == 0 ? "暂无学生数据" : "完成 · 单击学生卡片查看该书背诵记录（每行 6 人）");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        private void GridStudents_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // A click outside any card resolves to no row and is ignored.
            var row = FindRowVmFromSource(e.OriginalSource as DependencyObject);
            if (row == null)
            {
                return;
            }

            // The student id and name come from the clicked row; the log window fetches its own
            // data.
            var win = new ReciteStudentBookLogsWindow(
                _ctx,
                _classItem,
                _book,
                row.StudentId,
                row.Name) { Owner = this };
            win.ShowDialog();
        }

        /// <summary>
        /// DataContext is inherited, so the nearest ancestor carrying a RowVm is the clicked card's
        /// own row. The walk uses visual or logical parents until it reaches the root, then returns
        /// null.
        /// </summary>
        private static RowVm? FindRowVmFromSource(DependencyObject? src)
        {
            for (DependencyObject? d = src; d != null; d = WpfTreeHelper.GetVisualOrLogicalParent(d))
            {
                if (d is FrameworkElement fe && fe.DataContext is RowVm vm)
                {
                    return vm;
                }
            }

            return null;
        }

        private void SetStatus(string text) => TxtStatus.Text = text ?? "";

        /// <summary>已绝对 URL 则直接用；仅相对路径才拼站点/媒体根。</summary>
        private static string ResolveMediaUrl(AppContext ctx, string raw)
        {
            raw = (raw ?? "").Trim();
            if (raw.Length == 0)
            {
                return "";
            }

            if (raw.StartsWith("//", StringComparison.Ordinal))
            {
                return "http:" + raw;
            }

            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return raw;
            }

            // MediaBaseUrl takes precedence; the site root from the PHP API base is used only when
            // MediaBaseUrl is blank.
            var media = (ctx.MediaBaseUrl ?? "").Trim().TrimEnd('/');
            if (media.Length == 0)
            {
                media = SiteRootFromPhpApi(ctx.PhpApiBaseUrl);
            }

            if (media.Length == 0)
            {
                return "";
            }

            if (!raw.StartsWith("/", StringComparison.Ordinal))
            {
                return media + "/" + raw.TrimStart('/');
            }

            return media + raw;
        }

        private static string SiteRootFromPhpApi(string phpApi)
        {
            var u = (phpApi ?? "").Trim().TrimEnd('/');
            if (u.Length == 0)
            {
                return "";
            }

            if (u.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                return u.Substring(0, u.Length - 4);
            }

            return u;
        }

        /// <summary>
        /// The authenticated fetch comes first, then a plain GET; the bitmap is frozen because it
        /// may be built off the UI thread. Any failure returns null.
        /// </summary>
        private static async Task<BitmapImage?> LoadCoverBitmapAsync(AppContext ctx, string raw)
        {
            try
            {
                var url = ResolveMediaUrl(ctx, raw);
                if (string.IsNullOrWhiteSpace(url) || (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    return null;
                }

                byte[]? data = await ctx.Php.GetAuthenticatedBytesAsync(url).ConfigureAwait(false);
                if (data == null || data.Length == 0)
                {
                    data = await HttpUtils.GetBytesAsync(url, null).ConfigureAwait(false);
                }

                if (data == null || data.Length == 0)
                {
                    return null;
                }

                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(data))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bmp.EndInit();
                }

                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Plain row data for one student card; its values are set once, before binding.
        /// </summary>
        public sealed class RowVm
        {
            public int StudentId { get; set; }
            public string Name { get; set; }
            public string PhotoRaw { get; set; }
            public BitmapImage? Photo { get; set; }
            public string ProgressText { get; set; }
            public int ProgressPercent { get; set; }
            public int RecitedCount { get; set; }
            public int ContentCount { get; set; }
        }
    }
}
