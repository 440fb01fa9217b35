/*
 * Runs each teacher-facing job end to end through a fresh AppContext, calling its Php and Java
 * clients and checking the tuple each call returns, where a null error slot means success. Most
 * tests begin with SignInAsync, which logs in and stores the user and token with SetLogin so that
 * later client calls carry the token. Several tests change server data, such as balances, groups,
 * students and attendance, and then read it back within the same method, so the order of calls
 * inside each test matters. The shared xUnit collection keeps these tests from running in parallel
 * with the rest of that collection, because they change the same server state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using IxroVex.Api;
using IxroVex.Utils;
using Xunit;

namespace IxroVex.Tests
{
    /// <summary>One test a job, through AppContext's clients as the windows call them, against the stand-in.</summary>
    [Collection("stub")]
    public sealed class JobTests
    {
        /// <summary>
        /// Builds a signed-in context. The login error is asserted null before SetLogin, so a
        /// failed login stops the calling test here and not later with a null user. The default
        /// account and password are the ones most tests use.
        /// </summary>
        internal static async Task<AppContext> SignInAsync(string account = "t1001", string password = "123456")
        {
            var ctx = new AppContext();
            var (user, token, err) = await ctx.Php.LoginAsync(account, password);
            Assert.Null(err);
            // SetLogin has to come before any client call that needs the token. The QR login test
            // keeps the same order.
            ctx.SetLogin(user, token);
            return ctx;
        }

        [Fact]
        public async Task PasswordLogin_SignsInTeacher_AndRefusesWrongPassword()
        {
            var ctx = await SignInAsync();
            Assert.Equal("t1001", ctx.CurrentUser.Username);
            Assert.Equal("王老师", ctx.CurrentUser.Nickname);
            Assert.False(string.IsNullOrEmpty(ctx.Token));

            // A separate AppContext is used so the wrong-password attempt cannot touch the
            // signed-in ctx. A refused login comes back as a null user, a null token and the
            // server's message, not as an exception.
            var (user, token, err) = await new AppContext().Php.LoginAsync("t1001", "wrong");
            Assert.Null(user);
            Assert.Null(token);
            Assert.Equal("账号或密码错误", err);
        }

        [Fact]
        public async Task QrLogin_PollsUntilThePhoneConfirms()
        {
            var ctx = new AppContext();
            var (sid, err) = await ctx.Php.CreateDesktopScanSessionAsync();
            Assert.Null(err);

            // Before the phone confirms, the poll reports not Ok and a null error. This pending
            // state is told apart from a failure by the null error, and a polling caller keeps
            // polling on it.
            var pending = await ctx.Php.PollDesktopScanAsync(sid);
            Assert.False(pending.Ok);
            Assert.Null(pending.Error);

            // The phone side is imitated with a raw POST carrying the session id. The password
            // goes as the MD5 hex digest of the plain text, and the reply must contain code 1.
            string body = "{\"sid\":\"" + sid + "\",\"account\":\"t1002\",\"password\":\"" + Crypto.Md5Hex("654321") + "\"}";
            using (var client = new HttpClient())
            {
                var resp = await client.PostAsync(ctx.PhpApiBaseUrl + "/desktop/scan/confirm", new StringContent(body, Encoding.UTF8, "application/json"));
                Assert.Contains("\"code\":1", await resp.Content.ReadAsStringAsync());
            }

            // After confirmation the same poll returns Ok with a user and token. The test stores
            // them and lists classes to prove the token works: this account sees 2 classes.
            var (ok, user, token, pollErr) = await ctx.Php.PollDesktopScanAsync(sid);
            Assert.Null(pollErr);
            Assert.True(ok);
            Assert.Equal("t1002", user.Username);
            ctx.SetLogin(user, token);
            var (classes, classErr) = await ctx.Php.GetMyClassesAsync();
            Assert.Null(classErr);
            Assert.Equal(2, classes.Count);
        }

        [Fact]
        public async Task UpdateCheck_OffersNewerPackageOnlyToOlderBuild_AndUpdaterRefusesBadHash()
        {
            var ctx = new AppContext();
            // Asks with the app's own build number and package name. The offer includes a version
            // name, notes and a SHA-256 hex string of 64 characters, which is 32 bytes at 2 hex
            // digits each.
            var (ok, name, code, url, notes, sha, err) = await ctx.Php.CheckAppUpdateAsync(ctx.AppBuildNumber, ctx.AppPackageName);
            Assert.Null(err);
            Assert.True(ok);
            Assert.Equal("1.1.0", name);
            Assert.Equal(64, sha.Length);
            Assert.False(string.IsNullOrEmpty(notes));

            // Asking again with the offered build code as the current build gives not Ok and a
            // null error, so an up-to-date build is not offered the same package.
            var current = await ctx.Php.CheckAppUpdateAsync(code, ctx.AppPackageName);
            Assert.Null(current.Error);
            Assert.False(current.Ok);

            // The relative package URL is joined under the media base. The expected value is a
            // plain concatenation, which holds here because the returned url already begins with a
            // slash.
            string href = ctx.ResolvePublicDownloadUrl(url);
            Assert.Equal("http://127.0.0.1:18080/media" + url, href);
            // The updater is handed a well-formed hash that does not match the server's file, and
            // it must return ok false with the mismatch message. A blank hash is refused with its
            // own message.
            var wrong = await AppZipSelfUpdater.DownloadAndScheduleInstallAsync(href, new string('0', 64));
            Assert.False(wrong.ok);
            Assert.Contains("SHA256 与服务器不一致", wrong.err);
            var missing = await AppZipSelfUpdater.DownloadAndScheduleInstallAsync(href, " ");
            Assert.False(missing.ok);
            Assert.Contains("未提供安装包 SHA256", missing.err);
        }

        [Fact]
        public async Task ClassList_ShowsTheTeachersClasses()
        {
            var ctx = await SignInAsync();
            var (classes, err) = await ctx.Php.GetMyClassesAsync();
            Assert.Null(err);
            // Assert.Equal on sequences compares element by element, so the server's class order
            // is part of what is tested: IsAdmin is 1 for the first class and 0 for the second.
            Assert.Equal(new[] { "三年级（1）班", "三年级（2）班" }, classes.Select(c => c.Title));
            Assert.Equal(new[] { 1, 0 }, classes.Select(c => c.IsAdmin));
            Assert.Equal("语文", classes[0].Subject);
        }

        [Fact]
        public async Task Desk_LoadsOverviewSeatsAndRankings()
        {
            var ctx = await SignInAsync();
            var (ov, err) = await ctx.Php.GetDeskOverviewAsync(1);
            Assert.Null(err);
            Assert.Equal("三年级（1）班", ov.ClassTitle);
            Assert.Equal(new[] { "王老师", "李老师" }, ov.Teachers.Select(t => t.UserName));

            // The seat grid returns the students and the column count. A student's
            // AvailableBalance must equal the sum of its five per-currency balances.
            var (students, cols, seatErr) = await ctx.Php.GetDeskSeatGridAsync(1);
            Assert.Null(seatErr);
            Assert.Equal(6, cols);
            var ming = students.Single(s => s.Name == "张小明");
            Assert.Equal(5, ming.CurrencyBalances.Count);
            Assert.Equal(ming.CurrencyBalances.Sum(b => b.Balance), ming.AvailableBalance);

            var (currencies, curErr) = await ctx.Php.GetDeskCurrencyTypesAsync();
            Assert.Null(curErr);
            Assert.Equal("zhenzhi", currencies[0].Code);

            var (balanceRank, _) = await ctx.Php.GetDeskRankingTotalBalanceAsync(1);
            // The total-balance ranking must equal the seat-grid balances sorted in descending
            // order. Only the values are compared, so tied students may appear in either order.
            Assert.Equal(students.Select(s => s.AvailableBalance).OrderByDescending(x => x), balanceRank.Select(r => r.AvailableBalance));
            var (reciteRank, _) = await ctx.Php.GetDeskRankingTotalReciteAsync(1);
            Assert.Equal("张小明", reciteRank[0].Name);
            Assert.Equal(2, reciteRank[0].AllCount);
            var (reciteToday, _) = await ctx.Php.GetDeskReciteTodayAsync(1);
            Assert.Contains(reciteToday, r => r.StudentName == "张小明" && r.ContentName == "静夜思");
            // The today ranking is per currency, and the first currency's Id is passed. The check
            // is "at least 3", so extra gains made earlier the same day still pass.
            var (today, todayErr) = await ctx.Php.GetDeskRankingTodayAsync(1, currencies[0].Id);
            Assert.Null(todayErr);
            Assert.Contains(today, r => r.Name == "张小明" && r.TodayDelta >= 3);
        }

        [Fact]
        public async Task AddStudents_AddsNewNamesAndRefusesDuplicates()
        {
            // t1002 is the head teacher of class 2.
            var ctx = await SignInAsync("t1002", "654321");
            // Two names are sent: one is added and one is refused, giving a success count of 1, a
            // failure count of 1 and a message reporting one success. The added name then appears
            // in the seat grid.
            var (sc, sf, msg, err) = await ctx.Php.PostDeskAddStudentsAsync(2, new List<string> { "孙小美", "赵小雨" });
            Assert.Null(err);
            Assert.Equal(1, sc);
            Assert.Equal(1, sf);
            Assert.Contains("成功 1 人", msg);
            var (students, _, _) = await ctx.Php.GetDeskSeatGridAsync(2);
            Assert.Contains(students, s => s.Name == "孙小美");
        }

        [Fact]
        public async Task Groups_SaveAndCopyByStudentNumber()
        {
            var ctx = await SignInAsync();
            var (before, err) = await ctx.Php.GetDeskGroupsAsync(1);
            Assert.Null(err);
            // Each group row is used as (student id, student number, name, group name). The group
            // name is sent with surrounding spaces and must read back trimmed.
            var gang = before.Single(x => x.Item3 == "王小刚");
            var (updated, setErr) = await ctx.Php.PostDeskSetGroupsAsync(1, new List<(int, string)> { (gang.Item1, " 第三组 ") });
            Assert.Null(setErr);
            Assert.Equal(1, updated);
            var (after, _) = await ctx.Php.GetDeskGroupsAsync(1);
            Assert.Equal("第三组", after.Single(x => x.Item1 == gang.Item1).Item4);

            // Copying groups from class 1 to class 2 matches students by number: the target
            // student numbered 01 gets the source group, another target student keeps an empty
            // group name, and the copy reports 2 rows.
            var (copied, copyErr) = await ctx.Php.PostDeskCopyGroupsAsync(1, 2);
            Assert.Null(copyErr);
            var (target, _) = await ctx.Php.GetDeskGroupsAsync(2);
            Assert.Equal(after.Single(x => x.Item2 == "01").Item4, target.Single(x => x.Item2 == "01").Item4);
            Assert.Equal("", target.Single(x => x.Item3 == "周小安").Item4);
            Assert.Equal(2, copied);
        }

        [Fact]
        public async Task Deduction_LowersBalanceAndShowsInCoinRecord()
        {
            var ctx = await SignInAsync();
            var (reasons, err) = await ctx.Php.GetDeskDeductionReasonsAsync();
            Assert.Null(err);
            // The chosen reason supplies the currency, points and currency id that the later
            // expected numbers are derived from. A reason's relative image path comes back already
            // resolved under the media base.
            var reason = reasons.Single(r => r.RuleName == "未交作业");
            Assert.Equal("信达", reason.CurrencyName);
            Assert.Equal("http://127.0.0.1:18080/media/reasons/talk.png", reasons.Single(r => r.Id == 1).ImageUrl);

            var (before, _, _) = await ctx.Php.GetDeskSeatGridAsync(1);
            var hong = before.Single(s => s.Name == "李小红");
            // After the deduction both the total and the reason's own currency drop by
            // DeductionPoints. For example, a total of 20 and a currency balance of 6 with 2
            // points give 18 and 4.
            var (count, dedErr) = await ctx.Php.PostDeskDeductAsync(1, new List<int> { hong.StudentId }, reason.Id);
            Assert.Null(dedErr);
            Assert.Equal(1, count);

            var (after, _, _) = await ctx.Php.GetDeskSeatGridAsync(1);
            var hongAfter = after.Single(s => s.StudentId == hong.StudentId);
            Assert.Equal(hong.AvailableBalance - reason.DeductionPoints, hongAfter.AvailableBalance);
            int xinda = hong.CurrencyBalances.Single(b => b.CurrencyId == reason.CurrencyId).Balance;
            Assert.Equal(xinda - reason.DeductionPoints, hongAfter.CurrencyBalances.Single(b => b.CurrencyId == reason.CurrencyId).Balance);

            // The Java coin record must list this deduction first: the amount is the negated
            // points, and BalanceAfter is the new balance of that one currency, not the total.
            var (name, available, _, _, rows, recErr) = await ctx.Java.GetCoinRecordSummaryAsync(hong.StudentId);
            Assert.Null(recErr);
            Assert.Equal("李小红", name);
            Assert.Equal(hongAfter.AvailableBalance, available);
            Assert.Equal("未交作业", rows[0].Reason);
            Assert.Equal(-reason.DeductionPoints, rows[0].Amount);
            Assert.Equal(xinda - reason.DeductionPoints, rows[0].BalanceAfter);
        }

        [Fact]
        public async Task CoinBank_ReadsEachStudentsBalancesFromJavaSummary()
        {
            var ctx = await SignInAsync();
            var (students, _, err) = await ctx.Php.GetDeskSeatGridAsync(1);
            Assert.Null(err);
            foreach (var s in students)
            {
                // For each student in the seat grid, the Java summary's raw JSON is parsed with
                // ExtractCoinFromSummaryRaw. It must agree with the PHP seat data on the available
                // total and on currencies 1 and 5.
                var (data, sumErr) = await ctx.Java.GetStudentSummaryAsync(s.StudentId);
                Assert.Null(sumErr);
                var coin = JavaApiClient.ExtractCoinFromSummaryRaw(data["raw"] as string);
                Assert.Equal(s.AvailableBalance, coin.Available);
                Assert.Equal(s.CurrencyBalances.Single(b => b.CurrencyId == 1).Balance, coin.BalanceZhenzhi);
                Assert.Equal(s.CurrencyBalances.Single(b => b.CurrencyId == 5).Balance, coin.BalanceJiankang);
            }
        }

        [Fact]
        public async Task Recite_BooksProgressAndStudentLogs()
        {
            var ctx = await SignInAsync();
            var (books, counts, err) = await ctx.Php.GetClassReciteBooksAsync(1);
            Assert.Null(err);
            var poems = books.Single(b => b.Name == "小学古诗词");
            // counts is keyed by BookId. For this book in class 1 the count is 2.
            Assert.Equal(2, counts[poems.BookId]);

            var (progress, progErr) = await ctx.Php.GetClassReciteBookProgressAsync(1, poems.BookId);
            Assert.Null(progErr);
            var ming = progress.Single(p => p.Name == "张小明");
            Assert.Equal(2, ming.RecitedCount);
            Assert.Equal(3, ming.ContentCount);

            // The logs must list the contents in exactly this order, and each entry carries a
            // positive Unix creation time.
            var (logs, logErr) = await ctx.Php.GetClassReciteBookStudentLogsAsync(1, poems.BookId, ming.StudentId);
            Assert.Null(logErr);
            Assert.Equal(new[] { "静夜思", "春晓" }, logs.Select(l => l.ContentName));
            Assert.True(logs[0].CreateTimeUnix > 0);

            // The cover is fetched with the token by joining the media base and the book's Image
            // path, and the returned bytes must not be empty.
            var cover = await ctx.Php.GetAuthenticatedBytesAsync(ctx.MediaBaseUrl + poems.Image);
            Assert.NotEmpty(cover);
        }

        [Fact]
        public async Task InterestGroupAttendance_SavesAndReadsBack()
        {
            var ctx = await SignInAsync();
            var (groups, err) = await ctx.Php.GetExtraclassTeacherGroupsAsync();
            Assert.Null(err);
            int groupId = groups.Single(g => g.title == "书法社").groupid;
            // The date is formatted with the invariant culture, so the yyyy-MM-dd string does not
            // depend on the machine's calendar or separators.
            string date = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Saves lesson 2 marks for two students. A null class filter then reads back the whole
            // group, where a student with no saved mark reads -1.
            var saveErr = await ctx.Php.SaveExtraclassAttendanceAsync(groupId, date, 2, new List<(int StudentId, int Status)> { (101, 1), (102, 2) });
            Assert.Null(saveErr);
            var (rows, matErr) = await ctx.Php.GetExtraclassAttendanceMatrixAsync(groupId, date, null);
            Assert.Null(matErr);
            Assert.Equal(1, rows.Single(r => r.studentid == 101).lesson2);
            Assert.Equal(2, rows.Single(r => r.studentid == 102).lesson2);
            Assert.Equal(-1, rows.Single(r => r.studentid == 201).lesson2);

            // The head teacher's view of the same group shows only the students of their class.
            var (homeroom, _) = await ctx.Php.GetExtraclassHomeroomGroupsAsync();
            Assert.Contains(homeroom, h => h.groupid == groupId && h.classid == 1);
            // Passing class 1 narrows the matrix to that class's two students, in this order.
            var (classRows, _) = await ctx.Php.GetExtraclassAttendanceMatrixAsync(groupId, date, 1);
            Assert.Equal(new[] { 101, 102 }, classRows.Select(r => r.studentid));

            // Saving for lesson 4 must return a non-null error string. This call reports failure
            // through its return value.
            Assert.NotNull(await ctx.Php.SaveExtraclassAttendanceAsync(groupId, date, 4, new List<(int StudentId, int Status)> { (101, 1) }));
        }
    }
}
