/*
 * Shows a class's recited books as tiles and opens a progress window for the book that is clicked.
 * On load, one request returns the class's book list and a per-book student count. Each book is
 * wrapped in a ReciteBookVm and the list is bound to the view. Covers are then fetched one at a
 * time and assigned to each tile's Cover, which raises PropertyChanged so the bound tile redraws.
 * Cover paths may be absolute, protocol-relative or relative; relative paths are joined to
 * MediaBaseUrl, or else to the PHP API base with a trailing "/api" removed. _books is replaced as
 * a whole on every load or failure, and its count drives the empty-state panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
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
    public partial class ReciteBooksWindow : Window
    {
        private readonly AppContext _ctx;
        private readonly ClassItem _classItem;
        /// <summary>
        /// The list is reassigned, never changed in place, and stays empty until a load succeeds,
        /// so UpdateEmptyPanel sees zero books before then.
        /// </summary>
        private List<ReciteBookVm> _books = new List<ReciteBookVm>();

        public ReciteBooksWindow(AppContext ctx, ClassItem classItem)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _classItem = classItem ?? throw new ArgumentNullException(nameof(classItem));
            // The placeholder image is bound before any data arrives, so it is ready if the class
            // turns out to have no books.
            BindNoRecordImageIfPresent();
            // Loading starts only once the window is loaded, and the async handler lets the
            // constructor return at once; LoadAsync catches its own exceptions.
            Loaded += async (_, __) => await LoadAsync();
        }

        /// <summary>本班暂无背诵数据占位图</summary>
        private void BindNoRecordImageIfPresent()
        {
            try
            {
                var p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "norecord.png");
                // When the asset is absent, ImgNoRecord.Source is left untouched; any other
                // failure below is swallowed with the same effect.
                if (!File.Exists(p))
                {
                    return;
                }

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(p, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit so the file is not kept open, and
                // Freeze makes the bitmap immutable and shareable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                ImgNoRecord.Source = bmp;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A false argument hides the panel whatever the count is, so the "no data" picture appears
        /// only after a successful response with zero books, not while loading or after an error.
        /// </summary>
        private void UpdateEmptyPanel(bool responseOk)
        {
            if (!responseOk)
            {
                PanelEmpty.Visibility = Visibility.Collapsed;
                return;
            }

            PanelEmpty.Visibility = _books.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task LoadAsync()
        {
            SetStatus("正在加载本班过书图书（班级聚合接口）...");
            UpdateEmptyPanel(false);
            try
            {
                // A non-null err means failure; list and counts may each be null even on success.
                var (list, counts, err) = await _ctx.Php.GetClassReciteBooksAsync(_classItem.ClassId);
                if (err != null)
                {
                    ListBooks.ItemsSource = null;
                    _books = new List<ReciteBookVm>();
                    SetStatus(err);
                    UpdateEmptyPanel(false);
                    return;
                }

                // counts is keyed by BookId, and a book absent from it (or a null counts) gets 0.
                // For example, counts {12:5} gives book 12 a count of 5 and book 13 a count of 0.
                _books = (list ?? new List<ReciteBookItem>()).Select(b =>
                    new ReciteBookVm(b, counts != null && counts.TryGetValue(b.BookId, out var c) ? c : 0)).ToList();

                // The list is bound before covers load, so tiles appear immediately without images
                // and fill in as each Cover is set.
                ListBooks.ItemsSource = _books;
                UpdateEmptyPanel(true);

                if (_books.Count > 0)
                {
                    SetStatus($"共 {_books.Count} 本，正在加载封面…");
                    // Covers are fetched one after another. ConfigureAwait(true) resumes on the UI
                    // thread, so the bound Cover setter runs there; a failed cover comes back as
                    // null and the loop continues.
                    foreach (var vm in _books)
                    {
                        vm.Cover = await LoadCoverBitmapAsync(_ctx, vm.Model.Image).ConfigureAwait(true);
                    }
                }

                SetStatus($"完成：共 {_books.Count} 本图书");
            }
            catch (Exception ex)
            {
                // The bound list is cleared so tiles from an earlier load do not remain after a
                // failure.
                ListBooks.ItemsSource = null;
                _books = new List<ReciteBookVm>();
                SetStatus(ex.Message);
                UpdateEmptyPanel(false);
            }
        }

        /// <summary>单击磁贴 → 班级背诵进度页面（全屏），可学生维度详情、每学生过书明细</summary>
        private void ListBooks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // The loop climbs from the clicked element to its ListViewItem; clicks on empty space
            // reach no item and return.
            DependencyObject? src = e.OriginalSource as DependencyObject;
            while (src != null && !(src is ListViewItem))
            {
                src = WpfTreeHelper.GetVisualOrLogicalParent(src);
            }

            if (!(src is ListViewItem lvi) || !(lvi.Content is ReciteBookVm vm))
            {
                return;
            }

            // ShowDialog blocks until the progress window closes, and Owner keeps that window
            // above this one.
            var win = new ReciteProgressWindow(_ctx, _classItem, vm.Model) { Owner = this };
            win.ShowDialog();
        }

        private void SetStatus(string text) => TxtStatus.Text = text ?? "";

        private static string ResolveCoverUrl(AppContext ctx, string raw)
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

        private static async Task<BitmapImage?> LoadCoverBitmapAsync(AppContext ctx, string raw)
        {
            try
            {
                var url = ResolveCoverUrl(ctx, raw);
                // Only http and https URLs are fetched; any other result yields no cover.
                if (string.IsNullOrWhiteSpace(url) || (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    return null;
                }

                // The authenticated fetch is tried first, and a plain GET follows when it returns
                // nothing. Because of ConfigureAwait(false) the bitmap may be built off the UI
                // thread, which is why it is frozen before it is returned.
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
                // With OnLoad, decoding finishes inside EndInit, so the stream can be disposed as
                // soon as the block ends.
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
                // Any failure, including bytes that are not an image, leaves the tile without a
                // cover instead of ending the cover loop.
                return null;
            }
        }

        /// <summary>
        /// View model for one tile. Cover is the only value that changes after construction, so it
        /// is the only property that raises notifications.
        /// </summary>
        public sealed class ReciteBookVm : INotifyPropertyChanged
        {
            private BitmapImage? _cover;

            public ReciteBookItem Model { get; }

            /// <summary>
            /// A blank book name falls back to a label built from BookId.
            /// </summary>
            public string Name => string.IsNullOrWhiteSpace(Model?.Name)
                ? $"图书ID:{Model?.BookId ?? 0}"
                : Model.Name;

            /// <summary>本班聚合接口返回的「学生人数」等价于参与人数</summary>
            public int StudentCount { get; }

            public BitmapImage? Cover
            {
                get => _cover;
                set
                {
                    // Setting the same instance again raises no notification.
                    if (ReferenceEquals(_cover, value))
                    {
                        return;
                    }

                    _cover = value;
                    OnPropertyChanged(nameof(Cover));
                }
            }

            public string StudentCountText => $"参与学生：{StudentCount}人";

            public event PropertyChangedEventHandler? PropertyChanged;

            public ReciteBookVm(ReciteBookItem model, int studentCount)
            {
                Model = model ?? throw new ArgumentNullException(nameof(model));
                StudentCount = studentCount;
            }

            private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
