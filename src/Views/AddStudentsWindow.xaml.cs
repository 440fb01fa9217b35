/*
 * Dialog that turns free text into a list of student names and submits them in one request for the
 * class id given to the constructor. The window closes with DialogResult true only when the server
 * reports at least one student added. Otherwise it stays open so the input can be corrected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace IxroVex.Views
{
    /// <summary>向已选班级批量添加学生。</summary>
    public partial class AddStudentsWindow : Window
    {
        private readonly AppContext _ctx;
        private readonly int _classId;

        public AddStudentsWindow(AppContext ctx, int classId)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _classId = classId;
            Loaded += (_, _) => TxtNames.Focus();
        }

        /// <summary>
        /// Splits on line breaks and on the listed full-width and ASCII separators, then trims,
        /// drops empties and removes case-insensitive duplicates, keeping the first. For example
        /// "Ann, Bob\r\nann;;Cy" gives Ann, Bob, Cy.
        /// </summary>
        private static List<string> ParseNames(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new List<string>();
            var t = raw.Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (var sep in new[] { '，', '、', '；', ';', ',' })
                t = t.Replace(sep, '\n');
            return t.Split('\n')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            var list = ParseNames(TxtNames.Text);
            if (list.Count == 0)
            {
                MessageBox.Show(this, "请输入至少一个学生姓名。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The button stays disabled while the request runs, so it cannot be clicked again, and
            // finally re-enables it on every exit path.
            BtnSubmit.IsEnabled = false;
            try
            {
                var (sc, sf, msg, err) = await _ctx.Php.PostDeskAddStudentsAsync(_classId, list).ConfigureAwait(true);
                // An error is shown as a failure only when nothing succeeded. With a partial
                // success, the summary below is shown instead.
                if (err != null && sc == 0)
                {
                    MessageBox.Show(this, err, "添加失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var summary = string.IsNullOrWhiteSpace(msg)
                    ? $"成功 {sc} 人，失败 {sf} 人。"
                    : msg;
                MessageBox.Show(this, summary, sc > 0 ? "完成" : "提示", MessageBoxButton.OK,
                    sc > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                if (sc > 0)
                {
                    DialogResult = true;
                    Close();
                }
            }
            finally
            {
                BtnSubmit.IsEnabled = true;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
