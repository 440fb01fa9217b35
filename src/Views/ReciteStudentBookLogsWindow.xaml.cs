/*
 * Lists one student's recitation records for one book in one class. After the window loads, it
 * requests the logs and maps each one to display text for the content name, local time and score,
 * then binds them. The empty panel shows only when a successful request returns no rows; errors
 * clear the list and keep the panel hidden.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IxroVex;
using IxroVex.Models;

namespace IxroVex.Views
{
    /// <summary>单个学生在当前书下的背诵记录</summary>
    public partial class ReciteStudentBookLogsWindow : Window
    {
        private readonly AppContext _ctx;
        private readonly ClassItem _classItem;
        private readonly ReciteBookItem _book;
        private readonly int _studentId;
        private readonly string _studentName;

        public sealed class LogRowVm
        {
            public string ContentName { get; set; }
            public string TimeText { get; set; }
            public string ScoreText { get; set; }
        }

        public ReciteStudentBookLogsWindow(AppContext ctx, ClassItem classItem, ReciteBookItem book, int studentId, string studentName)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _classItem = classItem ?? throw new ArgumentNullException(nameof(classItem));
            _book = book ?? throw new ArgumentNullException(nameof(book));
            _studentId = studentId;
            _studentName = studentName ?? "";

            TxtStudent.Text = _studentName;
            // A blank book name falls back to a title built from BookId.
            TxtBook.Text = string.IsNullOrWhiteSpace(book.Name) ? $"图书 #{book.BookId}" : book.Name;
            Title = "背诵记录";

            Loaded += async (_, __) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            SetStatus("正在加载记录…");
            // The panel is hidden while loading so it never flashes before the result is known.
            PanelEmpty.Visibility = Visibility.Collapsed;
            try
            {
                var (list, err) = await _ctx.Php.GetClassReciteBookStudentLogsAsync(_classItem.ClassId, _book.BookId, _studentId);
                if (err != null)
                {
                    SetStatus(err);
                    // An empty array rather than null makes the list show nothing instead of
                    // keeping earlier rows.
                    ListLogs.ItemsSource = Array.Empty<LogRowVm>();
                    PanelEmpty.Visibility = Visibility.Collapsed;
                    return;
                }

                // A blank content name becomes "课文 #42" when ContentId is 42, and plain "课文" when
                // ContentId is 0 or less.
                var rows = (list ?? new List<ReciteStudentBookLogItem>()).Select(x => new LogRowVm
                {
                    ContentName = string.IsNullOrWhiteSpace(x.ContentName)
                        ? (x.ContentId > 0 ? $"课文 #{x.ContentId}" : "课文")
                        : x.ContentName,
                    TimeText = FormatUnixLocal(x.CreateTimeUnix),
                    ScoreText = FormatScore(x.TotalScore)
                }).ToList();

                ListLogs.ItemsSource = rows;
                PanelEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                SetStatus(rows.Count == 0 ? "暂无记录" : $"共 {rows.Count} 条");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
                ListLogs.ItemsSource = Array.Empty<LogRowVm>();
                PanelEmpty.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Values of zero or less show a dash. Other values are read as Unix seconds, converted to
        /// local time and formatted "yyyy-MM-dd HH:mm" with the invariant culture; a conversion
        /// error also gives a dash.
        /// </summary>
        private static string FormatUnixLocal(int unix)
        {
            if (unix <= 0)
            {
                return "—";
            }

            long t = unix;
            if (t > 9999999999L)
            {
                t /= 1000;
            }

            try
            {
                var utc = DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime;
                return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch
            {
                return "—";
            }
        }

        /// <summary>
        /// NaN and infinities show a dash. Other values keep at most two decimals and drop trailing
        /// zeros: 95 gives "95", 87.5 gives "87.5", 88.456 gives "88.46". The invariant culture
        /// always uses "." as the decimal separator.
        /// </summary>
        private static string FormatScore(double score)
        {
            if (double.IsNaN(score) || double.IsInfinity(score))
            {
                return "—";
            }

            return score.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private void SetStatus(string text) => TxtStatus.Text = text ?? "";
    }
}
