/*
 * Lets the user edit the group name of each student in one class and copy groups over from another
 * of their classes. When the window is loaded, the class list for the copy-from box is fetched
 * first and the group rows second. `_allRows` holds every row, and `_rows` is the subset the grid
 * shows; `ApplySearchFilter` rebuilds `_rows` after each load and each search edit. Saving sends
 * every row in `_allRows`. Copying is done by the server, after which the rows are fetched again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using IxroVex.Models;

namespace IxroVex.Views
{
    public partial class GroupManagerWindow : Window
    {
        private readonly AppContext _ctx;
        private readonly ClassItem _currentClass;
        /// <summary>
        /// Set by `LoadClassListAsync`, and left null if that request returns an error.
        /// </summary>
        private List<ClassItem> _allClasses;

        /// <summary>
        /// Bound to the grid. It holds the same `RowVm` instances as `_allRows`, so edits made in
        /// the filtered grid also change the master list that Save reads.
        /// </summary>
        private readonly ObservableCollection<RowVm> _rows = new ObservableCollection<RowVm>();
        /// <summary>
        /// Replaced as a whole on each successful load, sorted by `Name`.
        /// </summary>
        private List<RowVm> _allRows = new List<RowVm>();

        public GroupManagerWindow(AppContext ctx, ClassItem currentClass)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _currentClass = currentClass ?? throw new ArgumentNullException(nameof(currentClass));

            TxtSub.Text = _currentClass.Title + " · 在此编辑学生分组，可从其它班级一键复制分组";

            Loaded += async (_, __) => await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            GridStudents.ItemsSource = _rows;
            TxtCopyHint.Text = "复制规则：优先按 学号 匹配，其次按 姓名 匹配。仅覆盖目标班存在匹配项的学生。";

            // If the class list fails, its error status is soon overwritten, because the groups
            // still load afterwards and set their own status.
            await LoadClassListAsync().ConfigureAwait(true);
            await LoadGroupsAsync().ConfigureAwait(true);
        }

        private async Task LoadClassListAsync()
        {
            SetStatus("加载班级列表...");
            var (classes, err) = await _ctx.Php.GetMyClassesAsync().ConfigureAwait(true);
            if (err != null)
            {
                SetStatus(err);
                return;
            }

            _allClasses = classes ?? new List<ClassItem>();
            // The current class is left out, so a class can never be picked to copy onto itself.
            var others = _allClasses.Where(c => c.ClassId != _currentClass.ClassId).ToList();

            CmbCopyFrom.ItemsSource = others;
            CmbCopyFrom.DisplayMemberPath = "Title";
            // With no other classes nothing is selected, and `BtnCopy_Click` then returns without
            // doing anything.
            if (others.Count > 0)
                CmbCopyFrom.SelectedIndex = 0;

            SetStatus("");
        }

        private async Task LoadGroupsAsync()
        {
            SetStatus("加载分组...");
            var (items, err) = await _ctx.Php.GetDeskGroupsAsync(_currentClass.ClassId).ConfigureAwait(true);
            // On error, `_allRows` and the grid keep what they showed before.
            if (err != null)
            {
                SetStatus(err);
                return;
            }

            // Null tuple fields become empty strings, so the filter and Save never meet a null.
            _allRows = (items ?? new List<(int, string, string, string)>())
                .Select(x => new RowVm
                {
                    StudentId = x.Item1,
                    StudentNo = x.Item2 ?? "",
                    Name = x.Item3 ?? "",
                    GroupName = x.Item4 ?? ""
                })
                .OrderBy(r => r.Name)
                .ToList();

            // Reapplying the current search text keeps the filter in place across reloads.
            ApplySearchFilter();
            // Reports the total number of students, not the number the filter leaves visible.
            SetStatus(string.Format("共 {0} 人", _allRows.Count));
        }

        private void ApplySearchFilter()
        {
            string q = (TxtSearch.Text ?? "").Trim();
            IEnumerable<RowVm> filtered = _allRows;

            // Empty or whitespace-only text shows all rows. Otherwise the match is a
            // case-insensitive substring test on name, student number or group; for example, "a2"
            // matches the number "A21".
            if (!string.IsNullOrWhiteSpace(q))
            {
                string qq = q.ToLowerInvariant();
                filtered = filtered.Where(r =>
                    (r.Name ?? "").ToLowerInvariant().Contains(qq)
                    || (r.StudentNo ?? "").ToLowerInvariant().Contains(qq)
                    || (r.GroupName ?? "").ToLowerInvariant().Contains(qq));
            }

            // Refilling the same collection keeps the grid bound to it, rather than replacing its
            // `ItemsSource`.
            _rows.Clear();
            foreach (var row in filtered)
                _rows.Add(row);
        }

        private void SetStatus(string msg)
        {
            TxtStatus.Text = msg ?? "";
        }

        private async void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            await LoadGroupsAsync();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Built from `_allRows`, so rows hidden by the search are saved too. Each group name
            // is trimmed, and a blank group is sent as "".
            List<(int, string)> items = _allRows
                .Select(r => (r.StudentId, (r.GroupName ?? "").Trim()))
                .ToList();

            SetStatus("保存中...");
            var (updated, err) = await _ctx.Php.PostDeskSetGroupsAsync(_currentClass.ClassId, items).ConfigureAwait(true);
            if (err != null)
            {
                SetStatus(err);
                MessageBox.Show(this, err, "保存失败");
                return;
            }

            SetStatus(string.Format("已保存（更新 {0} 项）", updated));
        }

        private async void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            var source = CmbCopyFrom.SelectedItem as ClassItem;
            if (source == null)
                return;

            SetStatus("复制中...");
            // Takes the source class id first and the target second.
            var (updated, err) = await _ctx.Php.PostDeskCopyGroupsAsync(source.ClassId, _currentClass.ClassId).ConfigureAwait(true);
            if (err != null)
            {
                SetStatus(err);
                MessageBox.Show(this, err, "复制失败");
                return;
            }

            // Reloads the rows to show the copied groups. The reload's student-count status is
            // then replaced by the copy result.
            await LoadGroupsAsync().ConfigureAwait(true);
            SetStatus(string.Format("复制完成（更新 {0} 人）", updated));
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearchFilter();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Plain properties with no change notification, so a change made in code would not refresh
        /// the grid.
        /// </summary>
        public sealed class RowVm
        {
            public int StudentId { get; set; }
            public string StudentNo { get; set; }
            public string Name { get; set; }
            public string GroupName { get; set; }
        }
    }
}
