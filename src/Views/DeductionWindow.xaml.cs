/*
 * Dialog that applies one deduction reason to a list of students in a class. It loads the
 * available reasons when shown. On OK it posts the chosen reason's Id with the class and student
 * ids, and it closes with DialogResult true only when the server accepts. Failures keep the dialog
 * open and are shown in the status line and a message box.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using IxroVex.Models;

namespace IxroVex.Views
{
    /// <summary>选择一个扣分项，为一名或多名学生扣分。</summary>
    public partial class DeductionWindow : Window
    {
        private readonly AppContext _ctx;
        private readonly int _classId;
        private readonly List<int> _studentIds;

        public DeductionWindow(AppContext ctx, int classId, List<int> studentIds)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _classId = classId;
            // A null list becomes empty; the dialog still opens and leaves the check to the
            // server.
            _studentIds = studentIds ?? new List<int>();
            TxtTarget.Text = $"将对 {_studentIds.Count} 名学生扣分，请选择扣分项：";
            Loaded += async (_, __) => await LoadReasonsAsync();
        }

        private async Task LoadReasonsAsync()
        {
            SetStatus("加载扣分项...");
            var (reasons, err) = await _ctx.Php.GetDeskDeductionReasonsAsync().ConfigureAwait(true);
            if (err != null)
            {
                SetStatus(err);
                return;
            }

            ListReasons.ItemsSource = reasons;
            // On success the reasons list comes from ReadList and is never null, so Count is safe;
            // an empty list shows "暂无扣分项".
            SetStatus(reasons.Count == 0 ? "暂无扣分项" : "");
        }

        private async void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            var reason = ListReasons.SelectedItem as DeskDeductionReason;
            if (reason == null)
            {
                MessageBox.Show(this, "请先选择一个扣分项。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 请求期间禁用按钮，防止重复扣分；出错时对话框保持打开。
            BtnOk.IsEnabled = false;
            try
            {
                SetStatus("扣分中...");
                var (count, err) = await _ctx.Php.PostDeskDeductAsync(_classId, _studentIds, reason.Id).ConfigureAwait(true);
                if (err != null)
                {
                    SetStatus(err);
                    MessageBox.Show(this, err, "扣分失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SetStatus($"已扣分 {count} 人");
                // Setting DialogResult on a window opened with ShowDialog closes it and returns
                // true to the caller.
                DialogResult = true;
            }
            finally
            {
                // Runs on both paths, so after an error the button is usable again for another
                // try.
                BtnOk.IsEnabled = true;
            }
        }

        private void SetStatus(string text) => TxtStatus.Text = text ?? "";
    }
}
