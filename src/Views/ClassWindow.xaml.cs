/*
 * Runs a teacher's desk view for one class. On load it fills the class combo box, and for the
 * selected class it fetches the overview, seat list, currency types and side rankings through
 * `_ctx.Php`. The centre card area is built in code: each student card is a `Border` whose `Tag`
 * holds a `DeskStudentVm`. Selection state is read back by walking the visual tree under
 * `CenterHost`, so every rebuild of the centre starts with nothing selected. Dialogs for
 * deduction, adding students and group management trigger `ReloadDeskAsync` when they close, which
 * refetches everything and redraws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxroVex.Models;

namespace IxroVex.Views
{
    public partial class ClassWindow : Window
    {
        /// <summary>
        /// Required context; supplies the `Php` request object used for every server call and the
        /// `MediaBaseUrl` used to complete relative photo paths.
        /// </summary>
        private readonly AppContext _ctx;
        /// <summary>
        /// Classes returned by the server, used as the class combo's items; empty when the request
        /// returned a null list.
        /// </summary>
        private List<ClassItem> _classes = new List<ClassItem>();
        /// <summary>
        /// Currently shown class. Its `ClassId` is sent with every desk request, and `IsAdmin == 1`
        /// decides whether the add-student slot is drawn. The combo selection replaces it.
        /// </summary>
        private ClassItem _classItem;
        /// <summary>
        /// Seat list for the current class. It is replaced only after a successful seat-grid fetch,
        /// and it feeds the name view, the group view and the random picker.
        /// </summary>
        private List<DeskSeatStudent> _seatStudents = new List<DeskSeatStudent>();
        /// <summary>
        /// Column count reported by the seat-grid request, with 8 used when the server sends zero
        /// or less.
        /// </summary>
        private int _gridCols = 8;
        /// <summary>
        /// Chosen centre layout, switched by the two mode buttons; the constructor checks
        /// `BtnModeName` to match this starting value.
        /// </summary>
        private DeskViewMode _viewMode = DeskViewMode.Name;

        /// <summary>与「添加学生」卡片等宽，保证整齐</summary>
        private const double StudentCardFixedWidth = 180;

        /// <summary>头像尺寸</summary>
        private const double StudentCardAvatarSize = 62;
        /// <summary>
        /// Upper bound on the height of the image drawn on each card's deduct button;
        /// `Stretch.Uniform` keeps its aspect ratio inside that limit.
        /// </summary>
        private const double KouButtonImageMaxHeight = 22;
        /// <summary>
        /// Shared across all windows. It is set only after a successful load, so a failed load is
        /// tried again on the next call.
        /// </summary>
        private static BitmapImage _kouButtonImageCache;

        /// <summary>
        /// Returns the deduct-button image. It prefers a file in the Assets folder next to the
        /// executable and falls back to the packed application resource. Any failure returns null,
        /// and `CreateStudentCard` then draws a coloured text button instead.
        /// </summary>
        private static ImageSource GetKouButtonImage()
        {
            if (_kouButtonImageCache != null) return _kouButtonImageCache;
            try
            {
                var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "kou.png");
                Uri src;
                // A loose file wins over the embedded resource, so replacing the file on disk
                // changes the button without rebuilding.
                if (File.Exists(local)) src = new Uri(local, UriKind.Absolute);
                else
                {
                    try { src = new Uri("pack://application:,,,/Assets/kou.png", UriKind.Absolute); }
                    catch { return null; }
                }
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = src;
                // `OnLoad` reads the whole image during `EndInit`, so no file handle or stream
                // stays open afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.EndInit();
                // Freezing makes the bitmap read-only and shareable, so the one cached instance
                // can sit on every card at once.
                bmp.Freeze();
                _kouButtonImageCache = bmp;
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Per-card state for one student and its loaded photo. `IsSelected` is bound two-way to
        /// the card's check box, and the card listens for `SelectModeVisible` changes to show or
        /// hide that box. Both setters raise `PropertyChanged` only when the value actually
        /// changes.
        /// </summary>
        private sealed class DeskStudentVm : INotifyPropertyChanged
        {
            private bool _isSelected;
            private bool _selectModeVisible;

            public DeskSeatStudent Student { get; }
            public BitmapImage Photo { get; }

            public bool SelectModeVisible
            {
                get => _selectModeVisible;
                set
                {
                    // The equality guard stops repeated notifications when a binding writes back
                    // the same value.
                    if (_selectModeVisible == value) return;
                    _selectModeVisible = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectModeVisible)));
                }
            }

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Same guard as above. Without it, the two-way check-box binding would send a
                    // notification for every unchanged write.
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public DeskStudentVm(DeskSeatStudent s, BitmapImage photo)
            {
                Student = s;
                Photo = photo;
            }
        }

        /// <summary>
        /// Row for the text-only side lists; only today's ranking fills `RankText`.
        /// </summary>
        private sealed class SideLineVm
        {
            public string RankText { get; set; }
            public string Title { get; set; }
            public string Sub { get; set; }
        }

        /// <summary>
        /// Row for the side rankings that show a photo; `Photo` is null when the URL cannot be
        /// loaded.
        /// </summary>
        private sealed class SideAvatarVm
        {
            public BitmapImage Photo { get; set; }
            public string Title { get; set; }
            public string Sub { get; set; }
        }

        private enum DeskViewMode
        {
            Name = 0,
            Group = 1
        }

        /// <summary>
        /// Throws `ArgumentNullException` for a null context or class.
        /// `UpdateAddStudentsButtonVisibility` draws the centre at once from the still-empty seat
        /// list, so an admin first sees only the add slot and others see the empty text.
        /// </summary>
        public ClassWindow(AppContext ctx, ClassItem classItem)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _classItem = classItem ?? throw new ArgumentNullException(nameof(classItem));
            BtnModeName.IsChecked = true;
            UpdateAddStudentsButtonVisibility();
            // The combo must be filled before the reload. Selecting an item in
            // `LoadClassComboAsync` raises `CmbClass_SelectionChanged`, which also swaps
            // `_classItem` and reloads.
            Loaded += async (_, __) =>
            {
                await LoadClassComboAsync();
                await ReloadDeskAsync();
            };
        }

        /// <summary>
        /// Fetches the teacher's classes and selects the one passed to the constructor, matching by
        /// `ClassId`, or the first class when it is missing. On error the message goes to the
        /// status line and the combo keeps its previous items. `ConfigureAwait(true)` keeps the
        /// continuation on the UI thread that owns the controls.
        /// </summary>
        private async Task LoadClassComboAsync()
        {
            SetStatus("加载班级列表...");
            var (list, err) = await _ctx.Php.GetMyClassesAsync().ConfigureAwait(true);
            if (err != null)
            {
                SetStatus(err);
                return;
            }
            _classes = list ?? new List<ClassItem>();
            CmbClass.ItemsSource = _classes;
            // Matching by `ClassId` rather than by reference matters because the list holds new
            // objects; for example, a constructor class with id 12 selects the list entry with id
            // 12.
            var hit = _classes.FirstOrDefault(c => c.ClassId == _classItem.ClassId);
            if (hit != null) CmbClass.SelectedItem = hit;
            else if (_classes.Count > 0) CmbClass.SelectedIndex = 0;
            SetStatus("");
            // Redraws the centre so the add slot reflects the class selected above.
            UpdateAddStudentsButtonVisibility();
        }

        /// <summary>
        /// `SelectedItem` is null when the items are cleared or replaced, and that case is ignored
        /// so `_classItem` never becomes null here.
        /// </summary>
        private async void CmbClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var ci = CmbClass.SelectedItem as ClassItem;
            if (ci == null) return;
            _classItem = ci;
            UpdateAddStudentsButtonVisibility();
            await ReloadDeskAsync();
        }

        /// <summary>
        /// Loads the desk in order: overview, then seats, then currencies, then side panels. An
        /// overview error shows the status and a message box and stops before the seats. A seat
        /// error stops with the old `_seatStudents` and centre left in place. A currency error is
        /// ignored. Any exception thrown by a request ends up as status text.
        /// </summary>
        private async Task ReloadDeskAsync()
        {
            if (_classItem == null) return;
            SetStatus("加载讲台数据...");
            try
            {
                var (ov, dErr) = await _ctx.Php.GetDeskOverviewAsync(_classItem.ClassId).ConfigureAwait(true);
                if (dErr != null)
                {
                    SetStatus(dErr);
                    MessageBox.Show(this, "讲台接口：" + dErr + "\n请确认服务端已部署 TeacherDesk 接口。", "提示");
                    return;
                }
                // Applied before the seat request, so the teacher and subject lines update even
                // when the seat request then fails.
                ApplyOverview(ov);

                var (students, cols, sErr) = await _ctx.Php.GetDeskSeatGridAsync(_classItem.ClassId).ConfigureAwait(true);
                if (sErr != null)
                {
                    SetStatus(sErr);
                    return;
                }
                _seatStudents = students ?? new List<DeskSeatStudent>();
                // For example, a column count of 0 or −1 gives 8, and 6 stays 6.
                _gridCols = cols > 0 ? cols : 8;

                // 积分排行顶部切换：币种列表
                var (currencies, cErr) = await _ctx.Php.GetDeskCurrencyTypesAsync().ConfigureAwait(true);
                // When the currency request fails or returns nothing, the combo keeps its earlier
                // items and selection.
                if (cErr == null && currencies != null && currencies.Count > 0)
                {
                    var prevCur = CmbRankCurrency.SelectedItem as DeskCurrencyType;
                    CmbRankCurrency.ItemsSource = currencies;
                    // The previous currency is reselected by Id in the new list, and the first
                    // currency is used if it is not there.
                    var curHit = prevCur == null ? null : currencies.FirstOrDefault(c => c.Id == prevCur.Id);
                    // Changing the selection here raises `CmbRankCurrency_SelectionChanged`, which
                    // loads today's ranking for the chosen currency.
                    if (curHit != null) CmbRankCurrency.SelectedItem = curHit;
                    else CmbRankCurrency.SelectedIndex = 0;
                }

                // Rebuilds every card from the new seat list; selections made before the reload
                // are lost.
                RefreshCenterView();
                await RefreshSidePanelsAsync().ConfigureAwait(true);
                SetStatus("班级 " + _seatStudents.Count + " 人");
                UpdateSelectionHint();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// A null overview leaves both texts unchanged. Each teacher becomes the user name plus " ·
        /// " and the subject, or just the name when the subject is blank; for example, name X and
        /// subject Y give "X · Y". Whitespace-only entries are dropped, the rest are joined with a
        /// full-width comma, and "—" shows when none remain.
        /// </summary>
        private void ApplyOverview(DeskOverview overview)
        {
            if (overview == null) return;
            var names = (overview.Teachers ?? new List<DeskTeacherRow>())
                .Select(t =>
                {
                    var sub = string.IsNullOrWhiteSpace(t.Subject) ? "" : " · " + t.Subject;
                    return (t.UserName + sub);
                })
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();
            TxtTeachers.Text = names.Count > 0 ? string.Join("，", names) : "—";
            TxtSubject.Text = string.IsNullOrWhiteSpace(overview.Subject) ? "—" : overview.Subject;
        }

        /// <summary>
        /// Starts three requests together and waits for all of them before filling any list. The
        /// second await on each task only reads its already finished result. Error strings are
        /// ignored and a null list shows as empty. If any task throws, `WhenAll` rethrows and the
        /// caller's catch reports it.
        /// </summary>
        private async Task RefreshSidePanelsAsync()
        {
            if (_classItem == null) return;

            var tRecite = _ctx.Php.GetDeskReciteTodayAsync(_classItem.ClassId);
            var tBal = _ctx.Php.GetDeskRankingTotalBalanceAsync(_classItem.ClassId);
            var tRecRank = _ctx.Php.GetDeskRankingTotalReciteAsync(_classItem.ClassId);

            await Task.WhenAll(tRecite, tBal, tRecRank).ConfigureAwait(true);

            // Recite today
            {
                var (rows, _) = await tRecite.ConfigureAwait(true);
                // The score uses format "0.#", so 86.54 shows as "86.5" and 87.0 shows as "87".
                ItemsReciteToday.ItemsSource = (rows ?? new List<DeskReciteTodayRow>())
                    .Select(r => new SideLineVm
                    {
                        Title = r.StudentName ?? "",
                        Sub = (r.BookName + " · " + r.ContentName) + "   得分 " + r.TotalScore.ToString("0.#")
                    })
                    .ToList();
            }

            // Total balance
            {
                var (rows, _) = await tBal.ConfigureAwait(true);
                // Numbering comes from the server's order: the first row becomes "1. name".
                // `PhotoUrl` goes straight to `LoadPhoto`, so only absolute http(s) addresses
                // produce a picture here.
                ItemsRankBalance.ItemsSource = (rows ?? new List<DeskRankingBalanceRow>())
                    .Select((r, i) => new SideAvatarVm
                    {
                        Title = (i + 1) + ". " + r.Name,
                        Sub = "可用积分 " + r.AvailableBalance,
                        Photo = LoadPhoto(r.PhotoUrl)
                    })
                    .ToList();
            }

            // Total recite ranking
            {
                var (rows, _) = await tRecRank.ConfigureAwait(true);
                ItemsRankRecite.ItemsSource = (rows ?? new List<DeskRankingReciteRow>())
                    .Select((r, i) => new SideAvatarVm
                    {
                        Title = (i + 1) + ". " + r.Name,
                        Sub = "总分 " + r.TotalScore.ToString("0.#") + " · 次数 " + r.AllCount,
                        Photo = LoadPhoto(r.PhotoUrl)
                    })
                    .ToList();
            }

            // Runs after the three lists above, so today's ranking is fetched only once the other
            // requests have finished.
            await RefreshRankingTodayAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Also runs when `ReloadDeskAsync` replaces or reselects the currency list.
        /// </summary>
        private async void CmbRankCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await RefreshRankingTodayAsync();
        }

        /// <summary>
        /// Fills today's ranking for the selected currency. With no class or no selected currency
        /// it returns and leaves the list as it was. The change shows a plus sign only when
        /// positive, so 5 gives "+5", −3 gives "-3" and 0 gives "0"; the level name follows after
        /// three spaces when it is not blank.
        /// </summary>
        private async Task RefreshRankingTodayAsync()
        {
            if (_classItem == null) return;
            var sel = CmbRankCurrency.SelectedItem as DeskCurrencyType;
            if (sel == null) return;
            var (today, err) = await _ctx.Php.GetDeskRankingTodayAsync(_classItem.ClassId, sel.Id).ConfigureAwait(true);
            // On error the list is emptied, like the other side panels, so no previous class's rows
            // stay shown.
            if (err != null) today = null;
            ItemsRankToday.ItemsSource = (today ?? new List<DeskRankingTodayRow>())
                .Select((r, i) => new SideLineVm
                {
                    RankText = (i + 1).ToString(),
                    Title = r.Name ?? "",
                    Sub = (r.TodayDelta > 0 ? "+" : "") + r.TodayDelta + "   " + (string.IsNullOrWhiteSpace(r.LevelName) ? "" : r.LevelName)
                })
                .ToList();
        }

        /// <summary>
        /// Both `IsChecked` values are set explicitly, so the pair acts as one choice even when a
        /// click would otherwise toggle the pressed button off.
        /// </summary>
        private void BtnModeName_Click(object sender, RoutedEventArgs e)
        {
            _viewMode = DeskViewMode.Name;
            BtnModeName.IsChecked = true;
            BtnModeGroup.IsChecked = false;
            RefreshCenterView();
        }

        private void BtnModeGroup_Click(object sender, RoutedEventArgs e)
        {
            _viewMode = DeskViewMode.Group;
            BtnModeName.IsChecked = false;
            BtnModeGroup.IsChecked = true;
            RefreshCenterView();
        }

        /// <summary>
        /// Rebuilding gives every card a new view model, so turning select mode on or off also
        /// clears the current selection.
        /// </summary>
        private void ChkSelectMode_Changed(object sender, RoutedEventArgs e)
        {
            RefreshCenterView();
            UpdateSelectionHint();
        }

        /// <summary>
        /// Marks every card in the current view, including all groups in group view, even while the
        /// check boxes are hidden. The bound check boxes follow through the two-way binding.
        /// </summary>
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var vm in EnumerateCardVms())
                vm.IsSelected = true;
            UpdateSelectionHint();
        }

        private void BtnDeductBatch_Click(object sender, RoutedEventArgs e)
        {
            // `Distinct` removes repeated ids; for example, selected ids 3, 5, 3 send [3, 5].
            var chosen = EnumerateCardVms().Where(v => v.IsSelected).Select(v => v.Student.StudentId).Distinct().ToList();
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, "请先勾选学生", "提示");
                return;
            }
            var win = new DeductionWindow(_ctx, _classItem.ClassId, chosen) { Owner = this };
            // Reloads only when the dialog reports success; cancelling keeps the current cards and
            // their selection.
            if (win.ShowDialog() == true)
                ReloadDeskAsync();
        }

        private void BtnRandom_Click(object sender, RoutedEventArgs e)
        {
            // Hands the picker every seat student, with photo paths already resolved against the
            // media base URL and null names replaced by "".
            var pick = new PickRandomWindow(_seatStudents.Select(s => new RandomPickStudent
            {
                StudentId = s.StudentId,
                Name = s.Name ?? "",
                PhotoUrl = ResolvePhotoUrl(s.PhotoUrl)
            }).ToList())
            {
                Owner = this
            };
            pick.ShowDialog();
        }

        private void BtnCountdown_Click(object sender, RoutedEventArgs e)
        {
            new CountdownWindow { Owner = this }.ShowDialog();
        }

        private void BtnNoise_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, "噪音检测需接入麦克风与音量算法，此处预留。", "噪音检测");
        }

        private void BtnCoin_Click(object sender, RoutedEventArgs e)
        {
            new CoinBankWindow(_ctx, _classItem) { Owner = this }.ShowDialog();
        }

        private void BtnRecite_Click(object sender, RoutedEventArgs e)
        {
            new ReciteBooksWindow(_ctx, _classItem) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// The add-student slot is part of the card area and depends on the current class's
        /// `IsAdmin`, so making it visible or hidden means redrawing the whole centre.
        /// </summary>
        private void UpdateAddStudentsButtonVisibility()
        {
            // 讲台「添加学生」为学生卡片区最后一格（班主任）；下拉班级切换后重绘
            RefreshCenterView();
        }

        /// <summary>
        /// Returns without opening the window when no class is set. A true dialog result reloads so
        /// newly added students appear as cards.
        /// </summary>
        private void OpenAddStudentsWindow()
        {
            if (_classItem == null) return;
            var win = new AddStudentsWindow(_ctx, _classItem.ClassId) { Owner = this };
            if (win.ShowDialog() == true)
                ReloadDeskAsync();
        }

        /// <summary>
        /// Same flow as the batch deduction, but for one student id taken from the card's view
        /// model.
        /// </summary>
        private void OpenDeductionForStudent(DeskStudentVm vm)
        {
            var win = new DeductionWindow(_ctx, _classItem.ClassId, new List<int> { vm.Student.StudentId }) { Owner = this };
            if (win.ShowDialog() == true)
                ReloadDeskAsync();
        }

        private void BtnGroupManage_Click(object sender, RoutedEventArgs e)
        {
            if (_classItem == null) return;
            var win = new GroupManagerWindow(_ctx, _classItem) { Owner = this };
            // The dialog result is not checked; the desk reloads after every close so changed
            // group names are regrouped in the group view.
            win.ShowDialog();
            // 同步最新分组信息以便讲台分组视图刷新
            ReloadDeskAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Finds card view models through the `Tag` of any element under `CenterHost`. The
        /// add-student slot has no tag and is skipped. The query is lazy and walks the tree again
        /// on every enumeration.
        /// </summary>
        private IEnumerable<DeskStudentVm> EnumerateCardVms()
        {
            return WalkChildren(CenterHost)
                .OfType<FrameworkElement>()
                .Select(f => f.Tag as DeskStudentVm)
                .Where(v => v != null);
        }

        /// <summary>
        /// Depth-first, parent before children. For a root with children A and B, where A has child
        /// A1, the order is A, A1, B. Only the visual tree is visited.
        /// </summary>
        private static IEnumerable<DependencyObject> WalkChildren(DependencyObject root)
        {
            if (root == null) yield break;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                yield return c;
                foreach (var x in WalkChildren(c)) yield return x;
            }
        }

        /// <summary>
        /// Both the name view and the fallback branch list students sorted by `Name` with the
        /// default string comparer, and each end with the add slot. Every call replaces
        /// `CenterHost.Content` with new elements.
        /// </summary>
        private void RefreshCenterView()
        {
            bool sel = ChkSelectMode.IsChecked == true;
            switch (_viewMode)
            {
                case DeskViewMode.Name:
                    CenterHost.Content = BuildFlowGrid(sel, _seatStudents.OrderBy(s => s.Name).ToList(), appendAddStudentsSlot: true);
                    break;
                case DeskViewMode.Group:
                    CenterHost.Content = BuildGroupView(sel);
                    break;
                default:
                    CenterHost.Content = BuildFlowGrid(sel, _seatStudents.OrderBy(s => s.Name).ToList(), appendAddStudentsSlot: true);
                    break;
            }
            UpdateSelectionHint();
        }

        /// <summary>
        /// There are three outcomes. With no students and no add slot it returns a plain "no
        /// students" text. With students it returns a wrap panel of cards, followed by the add slot
        /// when allowed. With no students but the slot allowed, it returns the text stacked above a
        /// panel holding only the slot. The slot needs both the caller's flag and `IsAdmin == 1`.
        /// </summary>
        private UIElement BuildFlowGrid(bool selectMode, List<DeskSeatStudent> students, bool appendAddStudentsSlot = false)
        {
            var list = students ?? new List<DeskSeatStudent>();
            bool showAddSlot = appendAddStudentsSlot && _classItem != null && _classItem.IsAdmin == 1;
            if (list.Count == 0 && !showAddSlot)
                return new TextBlock { Text = "暂无学生", Foreground = Brushes.LightGray, Margin = new Thickness(8) };
            var panel = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            foreach (var s in list)
            {
                var vm = CreateVm(s, selectMode);
                panel.Children.Add(CreateStudentCard(vm));
            }
            if (showAddSlot)
                panel.Children.Add(CreateAddStudentSlotCard());
            if (list.Count == 0 && showAddSlot)
            {
                return new StackPanel
                {
                    Margin = new Thickness(4),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "暂无学生",
                            Foreground = Brushes.LightGray,
                            Margin = new Thickness(8, 0, 8, 8)
                        },
                        panel
                    }
                };
            }
            return panel;
        }

        /// <summary>
        /// Groups students by trimmed group name, puts blank names under one default label, and
        /// orders groups by name. Each group gets a heading and its own flow grid sorted by student
        /// name. Only the last grid gets the add slot, so it appears once at the very end. An empty
        /// seat list falls back to the same output as the empty name view.
        /// </summary>
        private UIElement BuildGroupView(bool selectMode)
        {
            var panel = new StackPanel { Margin = new Thickness(4) };
            if (!_seatStudents.Any())
                return BuildFlowGrid(selectMode, new List<DeskSeatStudent>(), appendAddStudentsSlot: true);
            var groups = _seatStudents
                .GroupBy(s => string.IsNullOrWhiteSpace(s.GroupName) ? "未分组" : s.GroupName.Trim())
                .OrderBy(g => g.Key)
                .ToList();
            for (int gi = 0; gi < groups.Count; gi++)
            {
                var g = groups[gi];
                bool isLast = gi == groups.Count - 1;
                panel.Children.Add(new TextBlock
                {
                    Text = g.Key,
                    Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    FontWeight = FontWeights.Bold,
                    FontSize = 16,
                    Margin = new Thickness(4, 12, 4, 8)
                });
                panel.Children.Add(BuildFlowGrid(selectMode, g.OrderBy(x => x.Name).ToList(), appendAddStudentsSlot: isLast));
            }
            return panel;
        }

        /// <summary>
        /// Relative photo paths are completed before loading, unlike the side rankings.
        /// `SelectModeVisible` is set before the card subscribes to the view model, so the card
        /// reads its starting value directly.
        /// </summary>
        private DeskStudentVm CreateVm(DeskSeatStudent s, bool selectMode)
        {
            var photoUrl = ResolvePhotoUrl(s.PhotoUrl);
            return new DeskStudentVm(s, LoadPhoto(photoUrl))
            {
                SelectModeVisible = selectMode
            };
        }

        /// <summary>
        /// Builds a card with the same width, corner radius, padding and avatar column as a student
        /// card, so it lines up in the wrap panel. A click anywhere on it opens the add-students
        /// window, and the border colour changes while the pointer is over it.
        /// </summary>
        private Border CreateAddStudentSlotCard()
        {
            double av = StudentCardAvatarSize;
            var brushCard = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            var brushBorder = new SolidColorBrush(Color.FromRgb(229, 231, 235));
            var brushMuted = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            var brushTitle = new SolidColorBrush(Color.FromRgb(17, 24, 39));
            var brushAccent = new SolidColorBrush(Color.FromRgb(74, 144, 226));
            var brushAvatarBg = new SolidColorBrush(Color.FromRgb(239, 246, 255));

            var border = new Border
            {
                Width = StudentCardFixedWidth,
                MinWidth = 160,
                MinHeight = 108,
                Margin = new Thickness(6, 6, 6, 6),
                Background = brushCard,
                BorderBrush = brushBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 10, 8, 10),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Hand,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 10,
                    ShadowDepth = 1,
                    Opacity = 0.06
                }
            };

            var root = new Grid();
            // The first column is the avatar size plus 4, which is 66, room for the 2-pixel ring
            // on each side.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(av + 4) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var addRing = new Border
            {
                Width = av + 4,
                Height = av + 4,
                CornerRadius = new CornerRadius((av + 4) / 2),
                BorderBrush = brushBorder,
                BorderThickness = new Thickness(2),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var addInner = new Border
            {
                Width = av,
                Height = av,
                CornerRadius = new CornerRadius(av / 2),
                Background = brushAvatarBg,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            addInner.Child = new TextBlock
            {
                Text = "+",
                FontSize = 32,
                FontWeight = FontWeights.Light,
                Foreground = brushAccent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            addRing.Child = addInner;
            Grid.SetColumn(addRing, 0);

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            textPanel.Children.Add(new TextBlock
            {
                Text = "添加学生",
                Foreground = brushTitle,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = "批量录入姓名加入本班",
                Foreground = brushMuted,
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            var addActionBorder = new Border
            {
                Margin = new Thickness(0, 10, 0, 0),
                Background = brushAccent,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            addActionBorder.Child = new TextBlock
            {
                Text = "点击添加",
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            textPanel.Children.Add(addActionBorder);
            Grid.SetColumn(textPanel, 1);

            root.Children.Add(addRing);
            root.Children.Add(textPanel);
            border.Child = root;

            border.MouseEnter += (_, __) =>
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253));
            border.MouseLeave += (_, __) => border.BorderBrush = brushBorder;
            border.MouseLeftButtonDown += (_, __) => OpenAddStudentsWindow();
            return border;
        }

        /// <summary>
        /// Builds one student card as a 2×2 grid. The top row holds the avatar (66 wide) and the
        /// name, score and deduct stack. The bottom row holds the select check box across both
        /// columns. `Tag = vm` is what `EnumerateCardVms` relies on to find the card's state. With
        /// `stretch` the width is left to layout instead of the fixed 180.
        /// </summary>
        private Border CreateStudentCard(DeskStudentVm vm, bool stretch = false)
        {
            double av = StudentCardAvatarSize;
            var brushCard = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            var brushBorder = new SolidColorBrush(Color.FromRgb(229, 231, 235));
            var brushMuted = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            var brushTitle = new SolidColorBrush(Color.FromRgb(17, 24, 39));
            var brushAmber = new SolidColorBrush(Color.FromRgb(217, 119, 6));
            var brushAvatarBg = new SolidColorBrush(Color.FromRgb(243, 244, 246));

            var border = new Border
            {
                Width = stretch ? double.NaN : StudentCardFixedWidth,
                MinWidth = 160,
                MinHeight = stretch ? 100 : 108,
                Margin = new Thickness(6, 6, 6, 6),
                Background = brushCard,
                BorderBrush = brushBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 10, 8, 10),
                Tag = vm,
                HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                VerticalAlignment = stretch ? VerticalAlignment.Stretch : VerticalAlignment.Top,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 10,
                    ShadowDepth = 1,
                    Opacity = 0.06
                }
            };

            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(av + 4) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 头像：浅灰底圆，图片收纳其内
            var ring = new Border
            {
                Width = av + 4,
                Height = av + 4,
                CornerRadius = new CornerRadius((av + 4) / 2),
                BorderBrush = brushBorder,
                BorderThickness = new Thickness(2),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var avatarHost = new Border
            {
                Width = av,
                Height = av,
                CornerRadius = new CornerRadius(av / 2),
                ClipToBounds = true,
                Background = brushAvatarBg,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var img = new Image
            {
                Width = av,
                Height = av,
                Stretch = Stretch.UniformToFill,
                Source = vm.Photo
            };
            avatarHost.Child = img;
            ring.Child = avatarHost;
            Grid.SetRow(ring, 0);
            Grid.SetColumn(ring, 0);

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            var name = new TextBlock
            {
                Text = vm.Student.Name ?? "",
                Foreground = brushTitle,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 44
            };

            // The balance uses format "0.##", so 12.5 shows as "12.5" and 12 shows as "12".
            var scorePanel = new TextBlock { TextWrapping = TextWrapping.Wrap };
            scorePanel.Inlines.Add(new Run("积分 ") { Foreground = brushMuted, FontSize = 12 });
            scorePanel.Inlines.Add(new Run(vm.Student.AvailableBalance.ToString("0.##")) { Foreground = brushAmber, FontSize = 13, FontWeight = FontWeights.SemiBold });
            var scoreRow = new Border
            {
                Margin = new Thickness(-4, 2, -4, 0),
                Padding = new Thickness(4, 2, 4, 2),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = scorePanel
            };
            // Marking the tunnelling press as handled stops it from routing further, so the click
            // opens only the coin-record dialog.
            scoreRow.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                new CoinRecordWindow(_ctx, _classItem, vm.Student.StudentId, vm.Student.Name ?? "")
                {
                    Owner = this
                }.ShowDialog();
            };

            // 扣分：积分行下方，靠左贴齐
            var brushDeduct = new SolidColorBrush(Color.FromRgb(234, 88, 12));
            var brushDeductHover = new SolidColorBrush(Color.FromRgb(194, 65, 12));
            var deduct = new Border
            {
                Margin = new Thickness(0, 8, 0, 0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true
            };
            // Uses the cached image when it could be loaded. Otherwise it uses an orange rounded
            // text button whose background darkens on hover.
            var deductImage = GetKouButtonImage();
            if (deductImage != null)
            {
                var deductImg = new Image
                {
                    Source = deductImage,
                    Stretch = Stretch.Uniform,
                    MaxHeight = KouButtonImageMaxHeight,
                    Margin = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                };
                deduct.Child = deductImg;
                deduct.MouseEnter += (_, __) => deductImg.Opacity = 0.82;
                deduct.MouseLeave += (_, __) => deductImg.Opacity = 1;
            }
            else
            {
                deduct.Background = brushDeduct;
                deduct.CornerRadius = new CornerRadius(8);
                deduct.Padding = new Thickness(8, 6, 8, 6);
                deduct.Child = new TextBlock
                {
                    Text = "扣分",
                    Foreground = Brushes.White,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                deduct.MouseEnter += (_, __) => deduct.Background = brushDeductHover;
                deduct.MouseLeave += (_, __) => deduct.Background = brushDeduct;
            }
            // Handled during the preview phase for the same reason as the score row, so only the
            // single-student deduction opens.
            deduct.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                OpenDeductionForStudent(vm);
            };

            textPanel.Children.Add(name);
            textPanel.Children.Add(scoreRow);
            textPanel.Children.Add(deduct);
            Grid.SetRow(textPanel, 0);
            Grid.SetColumn(textPanel, 1);

            // The box shows only in select mode. Its checked state is bound two-way to
            // `IsSelected`, and each check or uncheck recounts the hint, including changes pushed
            // through the binding by select-all.
            var chk = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Content = "选择",
                Foreground = brushMuted,
                FontSize = 12,
                Visibility = vm.SelectModeVisible ? Visibility.Visible : Visibility.Collapsed
            };
            chk.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(DeskStudentVm.IsSelected)) { Source = vm, Mode = BindingMode.TwoWay });
            chk.Checked += (_, __) => UpdateSelectionHint();
            chk.Unchecked += (_, __) => UpdateSelectionHint();
            // Keeps the box's visibility in step if `SelectModeVisible` changes later without the
            // card being rebuilt.
            vm.PropertyChanged += (_, ev) =>
            {
                if (ev.PropertyName == nameof(DeskStudentVm.SelectModeVisible))
                    chk.Visibility = vm.SelectModeVisible ? Visibility.Visible : Visibility.Collapsed;
            };
            Grid.SetRow(chk, 1);
            Grid.SetColumnSpan(chk, 2);

            root.Children.Add(ring);
            root.Children.Add(textPanel);
            root.Children.Add(chk);
            border.Child = root;

            return border;
        }

        /// <summary>
        /// Trims the path and returns "" for null or blank input. A path starting with "/" gets the
        /// media base URL prepended, minus the base's trailing slash, so exactly one slash joins
        /// them. Anything else, including absolute URLs, is returned unchanged, and so is
        /// everything when the base URL is blank.
        /// </summary>
        private string ResolvePhotoUrl(string photo)
        {
            var p = (photo ?? "").Trim();
            if (p == "") return "";
            if (p.StartsWith("/") && !string.IsNullOrWhiteSpace(_ctx.MediaBaseUrl))
                p = _ctx.MediaBaseUrl.TrimEnd('/') + p;
            return p;
        }

        /// <summary>
        /// Only strings starting with "http", ignoring case, are loaded, which also covers https.
        /// Everything else returns null without making a request.
        /// </summary>
        private static BitmapImage LoadPhoto(string url)
        {
            try
            {
                var u = (url ?? "").Trim();
                if (u == "" || !u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(u, UriKind.Absolute);
                // The bitmap is not frozen: an http bitmap still downloading cannot be, and it is
                // used on the UI thread only. Load failures inside the try produce a null photo and
                // leave the avatar background showing.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.EndInit();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Counts selected cards by walking the current visual tree. The hint shows the count only
        /// while select mode is on and is blank otherwise.
        /// </summary>
        private void UpdateSelectionHint()
        {
            int n = EnumerateCardVms().Count(v => v.IsSelected);
            if (ChkSelectMode.IsChecked == true)
                TxtSelectionHint.Text = $"选择模式：已选 {n} 人";
            else
                TxtSelectionHint.Text = "";
        }

        /// <summary>
        /// A null message clears the status line instead of failing.
        /// </summary>
        private void SetStatus(string text)
        {
            TxtStatus.Text = text ?? "";
        }
    }
}
