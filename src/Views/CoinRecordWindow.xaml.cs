/*
 * Shows one student's balances and coin transactions fetched from the Java API. Loading starts
 * when the window is shown. The reply's rows are mapped into display-ready RowVm objects and bound
 * to the list, and any error or exception ends up in the status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IxroVex.Models;

namespace IxroVex.Views
{
    /// <summary>某学生的积分余额与交易流水（Java 接口）。</summary>
    public partial class CoinRecordWindow : Window
    {
        private readonly AppContext _ctx;
        private readonly int _studentId;

        /// <summary>
        /// Display row with preformatted text; the list binds to these properties instead of
        /// formatting the raw transaction.
        /// </summary>
        public sealed class RowVm
        {
            public string TimeText { get; set; }
            public string CurrencyName { get; set; }
            public string AmountText { get; set; }
            public long BalanceAfter { get; set; }
            public string Reason { get; set; }
        }

        public CoinRecordWindow(AppContext ctx, ClassItem classItem, int studentId, string studentName)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _studentId = studentId;
            // The initial title shows the given name plus the class title in full-width brackets.
            // It is replaced at load time when the server returns a non-blank name, and the class
            // title is dropped.
            TxtStudent.Text = (studentName ?? "") + (classItem == null ? "" : "（" + classItem.Title + "）");
            Loaded += async (_, __) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            SetStatus("正在加载积分记录…");
            try
            {
                var (name, available, total, frozen, rows, err) = await _ctx.Java.GetCoinRecordSummaryAsync(_studentId).ConfigureAwait(true);
                if (err != null)
                {
                    SetStatus(err);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(name)) TxtStudent.Text = name;
                TxtBalances.Text = $"可用 {available} · 总额 {total} · 冻结 {frozen}";
                // A null row list shows as empty. Positive amounts get a "+" and "0.##" keeps at
                // most two decimals: 5 shows as "+5" and -2.5 as "-2.5". A time of zero or less
                // shows as "—".
                ListRows.ItemsSource = (rows ?? new List<CoinTransactionRow>()).Select(r => new RowVm
                {
                    // CreateTimeRaw 为毫秒时间戳。
                    TimeText = r.CreateTimeRaw <= 0 ? "—" : DateTimeOffset.FromUnixTimeMilliseconds(r.CreateTimeRaw).LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    CurrencyName = r.CurrencyName ?? "",
                    AmountText = (r.Amount > 0 ? "+" : "") + r.Amount.ToString("0.##", CultureInfo.InvariantCulture),
                    BalanceAfter = r.BalanceAfter,
                    Reason = r.Reason ?? ""
                }).ToList();
                // The count is read from ListRows.Items after the new source is bound, so it
                // equals the number of rows mapped above.
                SetStatus($"共 {ListRows.Items.Count} 条");
            }
            catch (Exception ex)
            {
                // Any exception during loading, including a malformed timestamp, is reported in
                // the status line and leaves the list as it was.
                SetStatus(ex.Message);
            }
        }

        private void SetStatus(string text) => TxtStatus.Text = text ?? "";
    }
}
