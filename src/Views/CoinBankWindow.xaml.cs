/*
 * Shows each student's coin balances for one class. On load it fetches the class's students from
 * the PHP seat grid, then asks the Java API for each student's summary one at a time. Balances are
 * extracted from the raw summary text and appended to an observable collection bound to the grid.
 * A double-click opens that student's record dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IxroVex.Api;
using IxroVex.Models;

namespace IxroVex.Views
{
    /// <summary>本班学生的积分余额（各币种）；双击学生打开其积分记录。</summary>
    public partial class CoinBankWindow : Window
    {
        private readonly AppContext _ctx;
        private readonly ClassItem _classItem;
        private readonly ObservableCollection<CoinSummary> _rows = new ObservableCollection<CoinSummary>();

        public CoinBankWindow(AppContext ctx, ClassItem classItem)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _classItem = classItem ?? throw new ArgumentNullException(nameof(classItem));
            TxtTitle.Text = _classItem.Title + " · 积分银行";
            GridCoins.ItemsSource = _rows;
            // Loading starts only once the window is shown, so the status text and grid exist when
            // results arrive.
            Loaded += async (_, __) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            SetStatus("加载学生...");
            // ConfigureAwait(true) keeps the continuation on the UI thread, which is required
            // because _rows and TxtStatus are bound to controls.
            var (students, _, err) = await _ctx.Php.GetDeskSeatGridAsync(_classItem.ClassId).ConfigureAwait(true);
            if (err != null)
            {
                SetStatus(err);
                return;
            }

            // 每个学生单独查询汇总；某个学生失败只记入状态栏，其余照常显示。
            var errors = new List<string>();
            // Students are queried in sequence, one request each, so rows appear as each reply
            // arrives; a null student list is treated as empty.
            foreach (var s in students ?? new List<DeskSeatStudent>())
            {
                string sErr;
                try
                {
                    // Exceptions from the request or from extracting the coin values are caught
                    // below and recorded against that student only.
                    var (data, e) = await _ctx.Java.GetStudentSummaryAsync(s.StudentId).ConfigureAwait(true);
                    sErr = e;
                    if (e == null)
                    {
                        var c = JavaApiClient.ExtractCoinFromSummaryRaw(data["raw"] as string);
                        _rows.Add(new CoinSummary
                        {
                            StudentId = s.StudentId,
                            Name = s.Name,
                            Balance = c.Available,
                            ZhenZhi = c.BalanceZhenzhi,
                            XinDa = c.BalanceXinda,
                            ZhuoYue = c.BalanceZhuoyue,
                            YaYi = c.BalanceYayi,
                            JianKang = c.BalanceJiankang
                        });
                    }
                }
                catch (Exception ex)
                {
                    sErr = ex.Message;
                }

                // Each failure is recorded as "name：error" and does not stop the loop.
                if (sErr != null) errors.Add(s.Name + "：" + sErr);
            }

            // If any student failed, the status line lists all failures joined by "；" instead of
            // the row count.
            SetStatus(errors.Count == 0 ? $"共 {_rows.Count} 人 · 双击学生查看积分记录" : string.Join("；", errors));
        }

        private void GridCoins_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(GridCoins.SelectedItem is CoinSummary row)) return;
            new CoinRecordWindow(_ctx, _classItem, row.StudentId, row.Name) { Owner = this }.ShowDialog();
        }

        private void SetStatus(string text) => TxtStatus.Text = text ?? "";
    }
}
