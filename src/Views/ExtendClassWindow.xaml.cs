/*
 * Drives a three-panel attendance window for extra-class groups. The hub panel lists a teacher's
 * own groups and, grouped by class, the groups a homeroom teacher can view. Picking a teacher tile
 * loads a per-student matrix with three lessons, copies one lesson into an editable roll, and
 * saves marks through a 500 ms debounced autosave or an explicit save. Picking a homeroom tile
 * loads the same matrix filtered by class, read-only. Both loads share one sequence counter, so
 * only the latest request's reply reaches the screen. Server calls run off the UI thread, and UI
 * updates go back through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxroVex.Models;

namespace IxroVex.Views
{
    public partial class ExtendClassWindow : Window
    {
        /// <summary>班主任端「分组概况」条</summary>
        public sealed class HomeroomSectionVm
        {
            /// <summary>
            /// Taken from the first row of the class's group, so rows with the same class id but
            /// different titles show only the first title.
            /// </summary>
            public string ClassTitle { get; set; }
            /// <summary>
            /// Every homeroom row for this class id, in the order the server returned them.
            /// </summary>
            public List<ExtraHomeroomGroupRow> Groups { get; set; }
        }

        /// <summary>
        /// Read-only display row for the homeroom grid; the three lesson columns hold labels
        /// already formatted by StatusText.
        /// </summary>
        public sealed class HomeroomMatrixRowVm
        {
            public string Name { get; set; }
            public string StudentNo { get; set; }
            public string L1 { get; set; }
            public string L2 { get; set; }
            public string L3 { get; set; }
        }

        /// <summary>
        /// One student's mark for the lesson currently shown; the row raises change events so grid
        /// bindings refresh without rebuilding the collection.
        /// </summary>
        public sealed class RollRowVm : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Starts unmarked, so a new row counts as not marked until the matrix or a button sets
            /// it.
            /// </summary>
            private int _status = -1;

            /// <summary>
            /// Null names and numbers become empty strings so bindings never see null.
            /// </summary>
            public RollRowVm(int studentId, string name, string studentNo)
            {
                StudentId = studentId;
                Name = name ?? "";
                StudentNo = studentNo ?? "";
            }

            public int StudentId { get; }
            public string Name { get; }
            public string StudentNo { get; }

            /// <summary>-1 未标记，0 缺席，1 出席，2 迟到</summary>
            public int Status
            {
                get { return _status; }
                set
                {
                    // Skipping an unchanged value avoids five redundant notifications, which
                    // matters when ApplyLessonToTeacherGrid rewrites every row.
                    if (_status == value) return;
                    _status = value;
                    // The handler is copied to a local so a subscriber removed between the null
                    // check and the calls cannot cause a null call.
                    var h = PropertyChanged;
                    if (h != null)
                    {
                        // StatusLabel and the three selection flags are derived from Status, so
                        // each gets its own notification or bound controls would show stale
                        // values.
                        h(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Status)));
                        h(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusLabel)));
                        h(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPresentSelected)));
                        h(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsLateSelected)));
                        h(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsAbsentSelected)));
                    }
                }
            }

            /// <summary>
            /// Unlike StatusText, any code other than 1 or 2 that is zero or above reads as absent;
            /// for example 3 gives absent here but a dash in StatusText.
            /// </summary>
            public string StatusLabel
            {
                get
                {
                    switch (Status)
                    {
                        case 1: return "出席";
                        case 2: return "迟到";
                        default: return Status < 0 ? "—" : "缺席";
                    }
                }
            }

            /// <summary>
            /// Exactly one of these three is true for codes 0 to 2; for -1, all three are false.
            /// </summary>
            public bool IsPresentSelected => Status == 1;
            public bool IsLateSelected => Status == 2;
            public bool IsAbsentSelected => Status == 0;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Shared application context; its Php client performs every server call in this window.
        /// </summary>
        private readonly AppContext _ctx;
        /// <summary>
        /// Group shown in the teacher panel; zero or less means none is chosen, and every teacher
        /// action checks this first.
        /// </summary>
        private int _teacherGroupId;
        /// <summary>
        /// Class filter for the homeroom matrix; the homeroom load needs this and _homeroomGroupId
        /// to be positive.
        /// </summary>
        private int _homeroomClassId;
        private int _homeroomGroupId;
        /// <summary>
        /// Lesson whose marks the roll currently holds. It can differ from the checked radio button
        /// while a lesson switch is still being handled.
        /// </summary>
        private int _rollLesson = 1;
        /// <summary>
        /// Full three-lesson matrix from the last teacher load; the roll edits one lesson and is
        /// synced back into it by student id.
        /// </summary>
        private List<ExtraAttendanceMatrixRow> _teacherMatrixCache = new List<ExtraAttendanceMatrixRow>();
        /// <summary>
        /// Bound to the teacher grid; it is cleared and refilled in place so the grid keeps the
        /// same source.
        /// </summary>
        private readonly ObservableCollection<RollRowVm> _teacherRoll = new ObservableCollection<RollRowVm>();
        /// <summary>
        /// Restarted on each mark, so it ticks only after 500 ms with no further marks.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _autosaveDebounce;
        /// <summary>Numbers each matrix load; only the newest one's reply is shown.</summary>
        private int _matrixLoadSeq;

        public ExtendClassWindow(AppContext ctx)
        {
            InitializeComponent();
            // A null context is rejected at once; every later call goes through it.
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _autosaveDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _autosaveDebounce.Tick += AutosaveDebounce_OnTick;
            // The hub loads only once the window is shown, since the loader sets controls created
            // by InitializeComponent.
            Loaded += async (_, __) => await LoadHubAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Maps codes for the homeroom grid. Anything other than 0, 1 or 2, including -1, shows as
        /// a dash.
        /// </summary>
        private static string StatusText(int code)
        {
            switch (code)
            {
                case 1: return "出席";
                case 2: return "迟到";
                case 0: return "缺席";
                default: return "—";
            }
        }

        /// <summary>
        /// A cleared date picker falls back to today. The invariant culture keeps the
        /// year-month-day text the same on every machine locale.
        /// </summary>
        private static string DateYmd(DateTime? dt)
        {
            return (dt ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lesson 1 is the default when neither the L2 nor the L3 button is checked.
        /// </summary>
        private int SelectedLesson()
        {
            if (RbL2.IsChecked == true) return 2;
            if (RbL3.IsChecked == true) return 3;
            return 1;
        }

        private void SetTopStatus(string text)
        {
            TxtTopStatus.Text = text ?? "";
        }

        /// <summary>
        /// Shows the hub and fills both tile lists from two server calls that run at the same time.
        /// </summary>
        private async Task LoadHubAsync()
        {
            SetTopStatus("加载中…");
            PanelHub.Visibility = Visibility.Visible;
            PanelTeacher.Visibility = Visibility.Collapsed;
            PanelHomeroom.Visibility = Visibility.Collapsed;

            // Both requests are started before awaiting, so their waits overlap rather than add
            // up.
            var tTeacher = _ctx.Php.GetExtraclassTeacherGroupsAsync();
            var tHome = _ctx.Php.GetExtraclassHomeroomGroupsAsync();
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why every
            // control update below goes through Dispatcher.InvokeAsync.
            await Task.WhenAll(tTeacher, tHome).ConfigureAwait(false);

            var tg = tTeacher.Result;
            var err1 = tg.Item2;
            var hg = tHome.Result;
            var err2 = hg.Item2;

            // Each reply is a pair of data and error text, and a non-null error means that call
            // failed.
            await Dispatcher.InvokeAsync(() =>
            {
                // The hub shows an error only when both calls failed; if just one failed, its list
                // is treated as empty and the other still shows.
                if (err1 != null && err2 != null)
                {
                    SetTopStatus(err1);
                    MessageBox.Show(this, err1 + Environment.NewLine + err2, "兴趣小组", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ItemsTeacherGroups.ItemsSource = Array.Empty<ExtraTeacherGroupRow>();
                    ItemsHomeroomSections.ItemsSource = Array.Empty<HomeroomSectionVm>();
                    TxtTeacherEmpty.Visibility = Visibility.Visible;
                    TxtHomeroomEmpty.Visibility = Visibility.Visible;
                    return;
                }

                SetTopStatus("");
                // A null list becomes empty, so the count check below shows the empty-state text.
                var tgl = tg.Item1 ?? new List<ExtraTeacherGroupRow>();
                ItemsTeacherGroups.ItemsSource = tgl;
                TxtTeacherEmpty.Visibility = tgl.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                var hgl = hg.Item1 ?? new List<ExtraHomeroomGroupRow>();
                // Flat homeroom rows become one section per class id; for example, rows for class
                // 5 groups A and B plus class 7 group C give two sections, ordered by class title.
                var sections = hgl.GroupBy(x => x.classid)
                    .Select(g => new HomeroomSectionVm
                    {
                        ClassTitle = g.First().classtitle ?? "",
                        Groups = g.ToList()
                    })
                    .OrderBy(s => s.ClassTitle)
                    .ToList();
                ItemsHomeroomSections.ItemsSource = sections;
                TxtHomeroomEmpty.Visibility = sections.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Tiles carry their row in Tag; a click from anything else is ignored.
        /// </summary>
        private void TeacherGroupTile_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || !(b.Tag is ExtraTeacherGroupRow row)) return;
            _teacherGroupId = row.groupid;
            // Trim removes the padding when the icon or title is empty.
            TxtTeacherGroupTitle.Text = (row.icon + "  " + row.title).Trim();
            // The date and lesson are reset while the teacher panel is still collapsed, so any
            // change handlers return at their visibility guard rather than loading or saving for
            // an unopened group.
            DpTeacherDate.SelectedDate = DateTime.Today;
            RbL1.IsChecked = true;
            GridTeacherRoll.ItemsSource = _teacherRoll;
            PanelHub.Visibility = Visibility.Collapsed;
            PanelHomeroom.Visibility = Visibility.Collapsed;
            PanelTeacher.Visibility = Visibility.Visible;
            TxtTeacherHint.Text = "";
            _autosaveDebounce.Stop();
            // Not awaited; the load reports its own errors and drops its reply if a newer load
            // starts first.
            LoadTeacherMatrixAsync();
        }

        /// <summary>
        /// Opens the read-only class view; unlike the teacher tile, it keeps the lesson buttons and
        /// the roll untouched.
        /// </summary>
        private void HomeroomGroupTile_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || !(b.Tag is ExtraHomeroomGroupRow row)) return;
            _homeroomClassId = row.classid;
            _homeroomGroupId = row.groupid;
            // Builds a title from class, icon and group title; Trim drops edge spaces when parts
            // are empty.
            TxtHomeroomTitle.Text = (row.classtitle + " · " + row.icon + " " + row.grouptitle).Trim();
            DpHomeroomDate.SelectedDate = DateTime.Today;
            PanelHub.Visibility = Visibility.Collapsed;
            PanelTeacher.Visibility = Visibility.Collapsed;
            PanelHomeroom.Visibility = Visibility.Visible;
            LoadHomeroomMatrixAsync();
        }

        /// <summary>
        /// Stopping the timer first keeps a pending autosave from firing after the roll below is
        /// cleared.
        /// </summary>
        private void BtnBackToHub_Click(object sender, RoutedEventArgs e)
        {
            _autosaveDebounce.Stop();
            PanelTeacher.Visibility = Visibility.Collapsed;
            PanelHomeroom.Visibility = Visibility.Collapsed;
            PanelHub.Visibility = Visibility.Visible;
            // The roll and cache are emptied so a later group never shows the previous group's
            // marks; the hub lists are not reloaded.
            _teacherRoll.Clear();
            _teacherMatrixCache.Clear();
            TxtRollStats.Text = "";
        }

        /// <summary>
        /// A date change discards any pending autosave and reloads, so marks not yet sent for the
        /// old date are not saved.
        /// </summary>
        private async void DpTeacherDate_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PanelTeacher.Visibility != Visibility.Visible || _teacherGroupId <= 0) return;
            _autosaveDebounce.Stop();
            await LoadTeacherMatrixAsync().ConfigureAwait(true);
        }

        /// <summary>将点名区中的选择写回当前课次，避免切课时丢失未保存状态。</summary>
        private void SyncRollToCacheForCurrentLesson()
        {
            // With nothing loaded or nothing on the roll, there is nothing to copy.
            if (_teacherMatrixCache == null || _teacherMatrixCache.Count == 0 || _teacherRoll.Count == 0) return;
            int lesson = _rollLesson;
            foreach (var row in _teacherRoll)
            {
                // Matching is by student id, so a roll row with no matrix entry is skipped, not
                // added.
                var m = _teacherMatrixCache.FirstOrDefault(x => x.studentid == row.StudentId);
                if (m == null) continue;
                if (lesson == 1) m.lesson1 = row.Status;
                else if (lesson == 2) m.lesson2 = row.Status;
                else m.lesson3 = row.Status;
            }
        }

        /// <summary>
        /// Switches the roll to another lesson without another server load, using the cached
        /// matrix.
        /// </summary>
        private void LessonRadio_Changed(object sender, RoutedEventArgs e)
        {
            if (PanelTeacher.Visibility != Visibility.Visible || _teacherGroupId <= 0) return;
            bool savePending = _autosaveDebounce.IsEnabled;
            _autosaveDebounce.Stop();
            // The order matters: the marks are saved into the lesson being left before
            // ApplyLessonToTeacherGrid reads the new lesson and updates _rollLesson. Reversing the
            // two calls would write the old marks into the new lesson. A pending autosave is sent
            // now, for the lesson being left, since its marks leave the roll.
            SyncRollToCacheForCurrentLesson();
            if (savePending) _ = SaveTeacherAttendanceAsync(userInitiated: false);
            ApplyLessonToTeacherGrid();
        }

        private async void BtnTeacherReload_Click(object sender, RoutedEventArgs e)
        {
            _autosaveDebounce.Stop();
            await LoadTeacherMatrixAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Fetches the teacher group's matrix for the picked date; a null class filter asks for the
        /// whole group.
        /// </summary>
        private async Task LoadTeacherMatrixAsync()
        {
            if (_teacherGroupId <= 0) return;
            _autosaveDebounce.Stop();
            string date = DateYmd(DpTeacherDate.SelectedDate);
            // The number is taken before the await and checked after it. This counter is shared
            // with homeroom loads, so starting either load invalidates one still in flight.
            int seq = ++_matrixLoadSeq;
            SetTopStatus("加载签到…");

            // The request's data and error come back as a pair; the rest runs off the UI thread
            // until the Dispatcher call.
            var r = await _ctx.Php.GetExtraclassAttendanceMatrixAsync(_teacherGroupId, date, null).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                // A newer load (another group or date) has started since; its reply is the one shown.
                if (seq != _matrixLoadSeq) return;
                SetTopStatus("");
                if (r.Item2 != null)
                {
                    MessageBox.Show(this, r.Item2, "加载失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // On error the previous cache and roll stay as they were, so the grid keeps its
                // last data.
                _teacherMatrixCache = r.Item1 ?? new List<ExtraAttendanceMatrixRow>();
                _teacherRoll.Clear();
                foreach (var m in _teacherMatrixCache)
                    _teacherRoll.Add(new RollRowVm(m.studentid, m.name, m.student_no));
                // New roll rows start unmarked, and this fills them from the cache for the
                // selected lesson.
                ApplyLessonToTeacherGrid();
            });
        }

        /// <summary>
        /// Copies the checked lesson's codes from the cache into the roll and records that lesson
        /// in _rollLesson, so later syncs and saves target it.
        /// </summary>
        private void ApplyLessonToTeacherGrid()
        {
            int lesson = SelectedLesson();
            _rollLesson = lesson;
            foreach (var row in _teacherRoll)
            {
                var m = _teacherMatrixCache.FirstOrDefault(x => x.studentid == row.StudentId);
                if (m == null) continue;
                // Any lesson number other than 1 or 2 reads lesson 3.
                int s = lesson == 2 ? m.lesson2 : (lesson == 1 ? m.lesson1 : m.lesson3);
                row.Status = s;
            }

            UpdateTeacherRollStats();
        }

        /// <summary>
        /// Recounts marks on every call, so the line stays right after any single change.
        /// </summary>
        private void UpdateTeacherRollStats()
        {
            // Guards against this running before the text block exists.
            if (TxtRollStats == null) return;
            var total = _teacherRoll.Count;
            if (total == 0)
            {
                TxtRollStats.Text = "";
                return;
            }

            int present = _teacherRoll.Count(r => r.Status == 1);
            int late = _teacherRoll.Count(r => r.Status == 2);
            int absent = _teacherRoll.Count(r => r.Status == 0);
            int none = _teacherRoll.Count(r => r.Status < 0);
            // For example, five rows marked 1, 1, 2, 0 and -1 give 2 present, 1 late, 1 absent, 1
            // unmarked, 5 in total.
            TxtRollStats.Text = string.Format("本节课统计：出席 {0} 人 · 迟到 {1} 人 · 缺席 {2} 人 · 未标记 {3} 人（共 {4} 人）",
                present, late, absent, none, total);
        }

        /// <summary>
        /// The three mark handlers differ only in the code set: 1 present, 2 late, 0 absent.
        /// </summary>
        private void MarkPresent_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.Tag as RollRowVm;
            if (row != null) row.Status = 1;
            UpdateTeacherRollStats();
            ScheduleAutosaveAfterMark();
        }

        private void MarkLate_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.Tag as RollRowVm;
            if (row != null) row.Status = 2;
            UpdateTeacherRollStats();
            ScheduleAutosaveAfterMark();
        }

        private void MarkAbsent_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as Button)?.Tag as RollRowVm;
            if (row != null) row.Status = 0;
            UpdateTeacherRollStats();
            ScheduleAutosaveAfterMark();
        }

        /// <summary>标记后短暂防抖合并为一次保存</summary>
        private void ScheduleAutosaveAfterMark()
        {
            // Marks made when no teacher group is open schedule nothing.
            if (PanelTeacher.Visibility != Visibility.Visible || _teacherGroupId <= 0) return;
            _autosaveDebounce.Stop();
            _autosaveDebounce.Start();
        }

        /// <summary>
        /// Fires once per burst of marks; for example, marks at 0, 300 and 700 ms give a single
        /// save about 500 ms after the last one.
        /// </summary>
        private async void AutosaveDebounce_OnTick(object sender, EventArgs e)
        {
            // Stopping makes the timer one-shot, so an unchanged roll is not re-saved every 500
            // ms.
            _autosaveDebounce.Stop();
            if (PanelTeacher.Visibility != Visibility.Visible || _teacherGroupId <= 0) return;
            await SaveTeacherAttendanceAsync(userInitiated: false).ConfigureAwait(false);
        }

        /// <summary>
        /// A manual save cancels any pending autosave, since both would send the same roll.
        /// </summary>
        private async void BtnTeacherSave_Click(object sender, RoutedEventArgs e)
        {
            _autosaveDebounce.Stop();
            await SaveTeacherAttendanceAsync(userInitiated: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends every marked row of the current lesson; autosaves report through the hint text,
        /// and manual saves use dialogs and then reload.
        /// </summary>
        private async Task SaveTeacherAttendanceAsync(bool userInitiated)
        {
            if (_teacherGroupId <= 0) return;
            // Autosaves are dropped once the teacher panel is hidden; a manual save is not.
            if (!userInitiated && PanelTeacher.Visibility != Visibility.Visible) return;

            string date = DateYmd(DpTeacherDate.SelectedDate);
            // The lesson the roll shows, which differs from the checked radio button while a lesson
            // switch sends the lesson being left.
            int lesson = _rollLesson;
            // Unmarked rows are left out, so saving never sends -1. The date, lesson and items are
            // all read before the first await, so a lesson switch right after this call cannot
            // change what is sent.
            var items = _teacherRoll.Where(r => r.Status >= 0).Select(r => (r.StudentId, r.Status)).ToList();
            // With nothing marked, a manual save asks the user to mark someone first, while an
            // autosave only clears its own progress hint.
            if (items.Count == 0)
            {
                if (userInitiated)
                    await Dispatcher.InvokeAsync(() => MessageBox.Show(this, "请先为至少一名学生选择出席/迟到/缺席。", "提示", MessageBoxButton.OK, MessageBoxImage.Information));
                else
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (TxtTeacherHint.Text == "正在自动保存…")
                            TxtTeacherHint.Text = "";
                    });
                return;
            }

            // Manual saves show progress in the top status bar; autosaves show it in the teacher
            // hint.
            if (userInitiated)
                await Dispatcher.InvokeAsync(() => SetTopStatus("保存中…"));
            else
                await Dispatcher.InvokeAsync(() => TxtTeacherHint.Text = "正在自动保存…");

            // The call returns null on success or error text on failure.
            var err = await _ctx.Php.SaveExtraclassAttendanceAsync(_teacherGroupId, date, lesson, items).ConfigureAwait(false);

            await Dispatcher.InvokeAsync(() =>
            {
                if (userInitiated)
                    SetTopStatus("");

                if (err != null)
                {
                    if (userInitiated)
                        MessageBox.Show(this, err, "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    else
                        TxtTeacherHint.Text = "自动保存失败：" + err;
                    return;
                }

                // After a successful save the roll is copied into the cache, so switching lessons
                // keeps the saved marks without another load.
                SyncRollToCacheForCurrentLesson();
                if (userInitiated)
                {
                    TxtTeacherHint.Text = "已保存。";
                    // Only a manual save reloads from the server, replacing the cache and roll
                    // with stored values; this reload is not awaited.
                    _ = LoadTeacherMatrixAsync();
                }
                else
                    TxtTeacherHint.Text = "已自动保存 · " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            });
        }

        /// <summary>
        /// Unlike the teacher date handler, there is no autosave timer to stop here, because the
        /// homeroom view cannot be edited.
        /// </summary>
        private async void DpHomeroomDate_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PanelHomeroom.Visibility != Visibility.Visible || _homeroomGroupId <= 0) return;
            await LoadHomeroomMatrixAsync().ConfigureAwait(true);
        }

        private async void BtnHomeroomReload_Click(object sender, RoutedEventArgs e)
        {
            await LoadHomeroomMatrixAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Loads the group's matrix for one class and turns each row into display text.
        /// </summary>
        private async Task LoadHomeroomMatrixAsync()
        {
            // Both ids must be set by a homeroom tile; otherwise nothing loads.
            if (_homeroomGroupId <= 0 || _homeroomClassId <= 0) return;
            string date = DateYmd(DpHomeroomDate.SelectedDate);
            int seq = ++_matrixLoadSeq;
            SetTopStatus("加载中…");

            // Passing the class id limits the matrix to that class's students.
            var r = await _ctx.Php.GetExtraclassAttendanceMatrixAsync(_homeroomGroupId, date, _homeroomClassId).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (seq != _matrixLoadSeq) return;
                SetTopStatus("");
                if (r.Item2 != null)
                {
                    MessageBox.Show(this, r.Item2, "加载失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    GridHomeroom.ItemsSource = Array.Empty<HomeroomMatrixRowVm>();
                    return;
                }

                // Each lesson code goes through StatusText, so unknown codes show as a dash rather
                // than as absent.
                var list = (r.Item1 ?? new List<ExtraAttendanceMatrixRow>()).Select(m => new HomeroomMatrixRowVm
                {
                    Name = m.name ?? "",
                    StudentNo = m.student_no ?? "",
                    L1 = StatusText(m.lesson1),
                    L2 = StatusText(m.lesson2),
                    L3 = StatusText(m.lesson3)
                }).ToList();
                GridHomeroom.ItemsSource = list;
            });
        }
    }
}
