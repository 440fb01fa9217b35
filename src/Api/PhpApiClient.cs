/*
 * Wraps the school platform's PHP endpoints so every call returns a tuple of values plus an error
 * text instead of throwing. Each public method builds a path with escaped query values and hands a
 * reader lambda to RequestAsync. RequestAsync goes through CallAsync, which sends GET or POST with
 * the current token header, parses the reply into PhpResult and keeps only replies whose code is
 * 1. The reader then pulls typed values out of the loosely typed data with Field, ReadList and
 * Convert. Network, parse, server-code and reader failures are each turned into a distinct error
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using IxroVex.Models;
using IxroVex.Utils;

namespace IxroVex.Api
{
    /// <summary>
    /// PHP 接口：回复统一为 {"code":1,"msg":"...","data":...}，code 为 1 表示成功；列表放在 data.list 中。
    /// 每个调用都返回其结果和一个错误文本（成功时为 null），网络或解析失败也以错误文本返回，不抛异常。
    /// </summary>
    public sealed class PhpApiClient
    {
        private readonly string _baseUrl;
        /// <summary>
        /// Invoked on every request rather than read once, so a token obtained after construction
        /// (login or scan) is used by later calls; a null provider sends an empty token.
        /// </summary>
        private readonly Func<string> _tokenProvider;

        public PhpApiClient(string baseUrl, Func<string> tokenProvider)
        {
            _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
            _tokenProvider = tokenProvider;
        }

        /// <summary>
        /// A new serializer per use with MaxJsonLength raised to int.MaxValue, so large list
        /// replies don't exceed the serializer's default length limit and fail to deserialize.
        /// </summary>
        private static JavaScriptSerializer NewSerializer() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Builds a fresh header dictionary per request, with the token under the header name
        /// "token"; GetAuthenticatedBytesAsync uses the same headers.
        /// </summary>
        private Dictionary<string, string> TokenHeaders() =>
            new Dictionary<string, string> { ["token"] = _tokenProvider?.Invoke() ?? "" };

        /// <summary>body 为 null 时 GET，否则 POST JSON。</summary>
        private async Task<(PhpResult Result, string Error)> CallAsync(string path, object body = null)
        {
            // A blank base URL is reported as an error before any request is attempted.
            if (string.IsNullOrWhiteSpace(_baseUrl)) return (null, "PhpApiBaseUrl 未配置");
            var url = _baseUrl + path;
            string raw;
            try
            {
                // Passing any non-null body, even an empty anonymous object, turns the call into a
                // POST of its JSON serialization.
                raw = body == null
                    ? await HttpUtils.GetStringAsync(url, TokenHeaders()).ConfigureAwait(false)
                    : await HttpUtils.PostJsonAsync(url, NewSerializer().Serialize(body), TokenHeaders()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception from the HTTP helpers, including non-success responses if the
                // helper throws on them, becomes an error text prefixed "网络错误：".
                return (null, "网络错误：" + ex.Message);
            }

            PhpResult r;
            try
            {
                // A reply that can't be parsed and one that parses to null both fall through to
                // the same "not valid JSON" error below.
                r = NewSerializer().Deserialize<PhpResult>(raw);
            }
            catch
            {
                r = null;
            }

            if (r == null) return (null, "服务器响应不是合法 JSON");
            // Any code other than 1 is a failure; the server's msg is shown when it has text,
            // otherwise the generic "请求失败".
            if (r.code != 1) return (null, string.IsNullOrWhiteSpace(r.msg) ? "请求失败" : r.msg);
            return (r, null);
        }

        /// <summary>调用并用 <paramref name="read"/> 读出结果；读取失败同样以错误文本返回。</summary>
        private async Task<(T Value, string Error)> RequestAsync<T>(string path, Func<PhpResult, T> read, object body = null)
        {
            // Errors from CallAsync pass through unchanged and the reader is never run on a failed
            // call.
            var (r, err) = await CallAsync(path, body).ConfigureAwait(false);
            if (err != null) return (default(T), err);
            try
            {
                // The reader runs only on a successful PhpResult; conversion exceptions, such as
                // ConvertToType failing on a mismatched shape, come back as "数据格式错误：" plus the
                // message with Value left as default(T). For tuple-valued T this means null lists
                // and zero counts.
                return (read(r), null);
            }
            catch (Exception ex)
            {
                return (default(T), "数据格式错误：" + ex.Message);
            }
        }

        /// <summary>
        /// A missing value gives default(T): 0 for int, false for bool, null for classes and lists.
        /// Anything else is mapped by ConvertToType from the serializer's dictionaries and lists.
        /// </summary>
        private static T Convert<T>(object o) => o == null ? default(T) : NewSerializer().ConvertToType<T>(o);

        /// <summary>
        /// JSON objects deserialize to Dictionary&lt;string, object&gt;, so only that shape is
        /// searched; any other data shape, or an absent key, gives null rather than an error.
        /// </summary>
        private static object Field(object data, string key) =>
            data is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// An absent or null data.list yields an empty list, so list readers never hand callers
        /// null on success.
        /// </summary>
        private static List<T> ReadList<T>(object data) => Convert<List<T>>(Field(data, "list")) ?? new List<T>();

        /// <summary>
        /// Escapes a value for a query string; null is sent as an empty value.
        /// </summary>
        private static string Q(string s) => Uri.EscapeDataString(s ?? "");

        public async Task<(TeacherUser User, string Token, string Error)> LoginAsync(string account, string password)
        {
            // The password is passed through Crypto.Md5Hex before it is sent; the account is sent
            // as given, with null replaced by "".
            var (login, err) = await RequestAsync("/user/login", r => Convert<PhpLoginResponse>(r.data),
                new { account = account ?? "", password = Crypto.Md5Hex(password) }).ConfigureAwait(false);
            if (err != null) return (null, null, err);
            // A successful code without a token is still treated as a failed login.
            if (login == null || string.IsNullOrWhiteSpace(login.token)) return (null, null, "登录失败：缺少 token");
            // The user comes from usrinfo; when usrinfo is absent, Convert returns null and the
            // caller gets a token with a null user.
            return (Convert<TeacherUser>(login.usrinfo), login.token, null);
        }

        /// <summary>
        /// Goes through PhpClassesMyResponse for the list and then converts each raw dictionary to
        /// ClassItem; a missing list gives an empty result.
        /// </summary>
        public Task<(List<ClassItem> Classes, string Error)> GetMyClassesAsync() =>
            RequestAsync("/classes/my", r => (Convert<PhpClassesMyResponse>(r.data)?.list ?? new List<Dictionary<string, object>>())
                .Select(Convert<ClassItem>).ToList());

        /// <summary>
        /// The empty anonymous object forces a POST. A sid that is missing or not a JSON string
        /// comes back as null without an error.
        /// </summary>
        public Task<(string Sid, string Error)> CreateDesktopScanSessionAsync() =>
            RequestAsync("/desktop/scan/create", r => Field(r.data, "sid") as string, new { });

        /// <summary>扫码确认前 ok 为 false；确认后返回教师与 token。</summary>
        public async Task<(bool Ok, TeacherUser User, string Token, string Error)> PollDesktopScanAsync(string sid)
        {
            // The sid is escaped into the query; server-side failures such as an expired session
            // arrive as Error.
            var (login, err) = await RequestAsync("/desktop/scan/poll?sid=" + Q(sid), r => Convert<PhpLoginResponse>(r.data)).ConfigureAwait(false);
            if (err != null) return (false, null, null, err);
            // Without a token or usrinfo the scan is taken as not yet confirmed: Ok is false and
            // Error is null, which lets the caller keep polling.
            if (login == null || string.IsNullOrWhiteSpace(login.token) || login.usrinfo == null) return (false, null, null, null);
            return (true, Convert<TeacherUser>(login.usrinfo), login.token, null);
        }

        /// <summary>仅当服务器有比 buildNumber 更新的版本时 ok 为 true。</summary>
        public async Task<(bool Ok, string LatestName, int LatestCode, string DownloadUrl, string ReleaseNotes, string Sha256, string Error)> CheckAppUpdateAsync(int buildNumber, string packageName)
        {
            // The package name is escaped; the build number is sent as plain digits.
            var (d, err) = await RequestAsync("/app/update/check?build=" + buildNumber + "&package=" + Q(packageName),
                r => r.data as Dictionary<string, object>).ConfigureAwait(false);
            if (err != null) return (false, null, 0, null, null, null, err);
            // A success reply without a data object means no update, not an error.
            if (d == null) return (false, null, 0, null, null, null, null);
            int code = Convert<int>(Field(d, "versioncode"));
            // Both the server flag and a larger version code are required. With build 120, a reply
            // of hasupdate true and versioncode 118 gives false; a missing versioncode reads as 0
            // and also gives false.
            bool ok = Convert<bool>(Field(d, "hasupdate")) && code > buildNumber;
            return (ok, Field(d, "versionname") as string, code, Field(d, "downloadurl") as string,
                Field(d, "releasenotes") as string, Field(d, "sha256") as string, null);
        }

        public Task<(DeskOverview Overview, string Error)> GetDeskOverviewAsync(int classId) =>
            RequestAsync("/desk/overview?classid=" + classId, r => Convert<DeskOverview>(r.data));

        public async Task<(List<DeskSeatStudent> Students, int Cols, string Error)> GetDeskSeatGridAsync(int classId)
        {
            var (v, err) = await RequestAsync("/desk/seatgrid?classid=" + classId,
                r => (ReadList<DeskSeatStudent>(r.data), Convert<int>(Field(r.data, "cols")))).ConfigureAwait(false);
            // On error v is the default tuple, so Students is null and Cols is 0 alongside the
            // error text.
            return (v.Item1, v.Item2, err);
        }

        public Task<(List<DeskCurrencyType> Currencies, string Error)> GetDeskCurrencyTypesAsync() =>
            RequestAsync("/desk/currencies", r => ReadList<DeskCurrencyType>(r.data));

        public Task<(List<DeskReciteTodayRow> Rows, string Error)> GetDeskReciteTodayAsync(int classId) =>
            RequestAsync("/desk/recite/today?classid=" + classId, r => ReadList<DeskReciteTodayRow>(r.data));

        public Task<(List<DeskRankingBalanceRow> Rows, string Error)> GetDeskRankingTotalBalanceAsync(int classId) =>
            RequestAsync("/desk/ranking/balance?classid=" + classId, r => ReadList<DeskRankingBalanceRow>(r.data));

        public Task<(List<DeskRankingReciteRow> Rows, string Error)> GetDeskRankingTotalReciteAsync(int classId) =>
            RequestAsync("/desk/ranking/recite?classid=" + classId, r => ReadList<DeskRankingReciteRow>(r.data));

        public Task<(List<DeskRankingTodayRow> Rows, string Error)> GetDeskRankingTodayAsync(int classId, int currencyId) =>
            RequestAsync("/desk/ranking/today?classid=" + classId + "&currencyid=" + currencyId, r => ReadList<DeskRankingTodayRow>(r.data));

        public async Task<(int SuccessCount, int FailCount, string Msg, string Error)> PostDeskAddStudentsAsync(int classId, List<string> names)
        {
            var (v, err) = await RequestAsync("/desk/students/add",
                r => (Convert<int>(Field(r.data, "successcount")), Convert<int>(Field(r.data, "failcount")), r.msg),
                new { classid = classId, names = names ?? new List<string>() }).ConfigureAwait(false);
            // The server's msg is passed back even on success; on error the counts are 0 and Msg
            // is null.
            return (v.Item1, v.Item2, v.Item3, err);
        }

        /// <summary>
        /// Each list element is read as a raw dictionary. A missing studentid becomes 0, and a
        /// studentno, name or groupname that isn't a JSON string becomes null.
        /// </summary>
        public Task<(List<(int, string, string, string)> Items, string Error)> GetDeskGroupsAsync(int classId) =>
            RequestAsync("/desk/groups?classid=" + classId, r => ReadList<Dictionary<string, object>>(r.data)
                .Select(x => (Convert<int>(Field(x, "studentid")), Field(x, "studentno") as string, Field(x, "name") as string, Field(x, "groupname") as string))
                .ToList());

        /// <summary>
        /// A null items list is posted as empty, and null group names are sent as "".
        /// </summary>
        public Task<(int Updated, string Error)> PostDeskSetGroupsAsync(int classId, List<(int, string)> items) =>
            RequestAsync("/desk/groups/set", r => Convert<int>(Field(r.data, "updated")),
                new { classid = classId, items = (items ?? new List<(int, string)>()).Select(x => new { studentid = x.Item1, groupname = x.Item2 ?? "" }).ToList() });

        public Task<(int Updated, string Error)> PostDeskCopyGroupsAsync(int fromClassId, int toClassId) =>
            RequestAsync("/desk/groups/copy", r => Convert<int>(Field(r.data, "updated")),
                new { fromclassid = fromClassId, toclassid = toClassId });

        public Task<(List<DeskDeductionReason> Reasons, string Error)> GetDeskDeductionReasonsAsync() =>
            RequestAsync("/desk/deduction/reasons", r => ReadList<DeskDeductionReason>(r.data));

        /// <summary>按扣分项为每个学生扣分，返回扣分人数。</summary>
        public Task<(int Count, string Error)> PostDeskDeductAsync(int classId, List<int> studentIds, int reasonId) =>
            RequestAsync("/desk/deduct", r => Convert<int>(Field(r.data, "count")),
                new { classid = classId, studentids = studentIds ?? new List<int>(), reasonid = reasonId });

        public Task<(List<ExtraTeacherGroupRow> Groups, string Error)> GetExtraclassTeacherGroupsAsync() =>
            RequestAsync("/extraclass/teacher/groups", r => ReadList<ExtraTeacherGroupRow>(r.data));

        public Task<(List<ExtraHomeroomGroupRow> Groups, string Error)> GetExtraclassHomeroomGroupsAsync() =>
            RequestAsync("/extraclass/homeroom/groups", r => ReadList<ExtraHomeroomGroupRow>(r.data));

        /// <summary>
        /// The classid parameter is appended only when a class is given.
        /// </summary>
        public Task<(List<ExtraAttendanceMatrixRow> Rows, string Error)> GetExtraclassAttendanceMatrixAsync(int groupId, string date, int? classId) =>
            RequestAsync("/extraclass/attendance/matrix?groupid=" + groupId + "&date=" + Q(date) + (classId.HasValue ? "&classid=" + classId.Value : ""),
                r => ReadList<ExtraAttendanceMatrixRow>(r.data));

        /// <summary>
        /// Calls CallAsync directly because the reply carries nothing to read; the result is the
        /// error text, null on success.
        /// </summary>
        public async Task<string> SaveExtraclassAttendanceAsync(int groupId, string date, int lesson, List<(int StudentId, int Status)> items)
        {
            var (_, err) = await CallAsync("/extraclass/attendance/save", new
            {
                groupid = groupId,
                date = date ?? "",
                lesson,
                items = (items ?? new List<(int StudentId, int Status)>()).Select(x => new { studentid = x.StudentId, status = x.Status }).ToList()
            }).ConfigureAwait(false);
            return err;
        }

        public async Task<(List<ReciteBookItem> Books, Dictionary<long, int> StudentCountByBookId, string Error)> GetClassReciteBooksAsync(int classId)
        {
            // Rows are kept as raw dictionaries so each row can be read twice: once as a
            // ReciteBookItem and once for its student count.
            var (rows, err) = await RequestAsync("/recite/class/books?classid=" + classId, r => ReadList<Dictionary<string, object>>(r.data)).ConfigureAwait(false);
            if (err != null) return (null, null, err);
            var books = rows.Select(Convert<ReciteBookItem>).ToList();
            var counts = new Dictionary<long, int>();
            // Counts are keyed by bookid. A repeated bookid keeps the last row's count, and a row
            // without a bookid is stored under key 0.
            foreach (var x in rows) counts[Convert<long>(Field(x, "bookid"))] = Convert<int>(Field(x, "studentcount"));
            return (books, counts, null);
        }

        public Task<(List<ReciteBookProgressRow> Rows, string Error)> GetClassReciteBookProgressAsync(int classId, long bookId) =>
            RequestAsync("/recite/class/progress?classid=" + classId + "&bookid=" + bookId, r => ReadList<ReciteBookProgressRow>(r.data));

        public Task<(List<ReciteStudentBookLogItem> Logs, string Error)> GetClassReciteBookStudentLogsAsync(int classId, long bookId, int studentId) =>
            RequestAsync("/recite/class/logs?classid=" + classId + "&bookid=" + bookId + "&studentid=" + studentId, r => ReadList<ReciteStudentBookLogItem>(r.data));

        /// <summary>带 token 的 GET 二进制；任何失败返回 null。</summary>
        public async Task<byte[]> GetAuthenticatedBytesAsync(string url)
        {
            // The URL is used exactly as given, not joined to the base URL, but it still carries
            // the token header. Any exception gives null, so callers cannot tell a network failure
            // from a rejected request.
            try
            {
                return await HttpUtils.GetBytesAsync(url, TokenHeaders()).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }
    }
}
