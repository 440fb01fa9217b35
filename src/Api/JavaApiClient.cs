/*
 * Fetches a student's summary and coin records from a backend HTTP API and reports a missing base
 * URL or an unexpected response shape through an error string in the returned tuple. The student
 * summary is only checked for a data object and handed back as raw text. The static Extract
 * methods then pull books and balances out of that text by regex lookups of the first matching
 * key. The coin-record call instead deserializes the whole response, requires code 200, and
 * converts loosely typed dictionary values into numbers and strings. Both request methods need a
 * non-empty base URL set at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxroVex.Utils;
using IxroVex.Models;

namespace IxroVex.Api
{
    public sealed class JavaApiClient
    {
        /// <summary>
        /// Holds the normalised base URL; an empty value means the API is not configured, and both
        /// request methods return an error before sending anything.
        /// </summary>
        private readonly string _baseUrl;

        public JavaApiClient(string baseUrl)
        {
            // Null becomes empty, and surrounding whitespace and trailing slashes are removed so
            // that appending paths such as "/student/..." yields exactly one slash, e.g. " x/api//
            // " becomes "x/api".
            _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        }

        #region JSON helpers (minimal)

        /// <summary>
        /// Returns the first string value found for the exact, case-sensitive key anywhere in the
        /// text, at any nesting depth; a missing key or a non-string value gives null.
        /// </summary>
        private static string JsonGetString(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            // The value group accepts escaped pairs or any character other than a quote or
            // backslash, so an escaped quote does not end the match: "name":"a\"b" captures a\"b.
            var pattern = "\\\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<v>(\\\\.|[^\\\"\\\\])*)\\\"";
            var m = System.Text.RegularExpressions.Regex.Match(json, pattern);
            if (!m.Success) return null;
            // Regex.Unescape turns the captured escapes into real characters, so the example above
            // returns a"b.
            return System.Text.RegularExpressions.Regex.Unescape(m.Groups["v"].Value);
        }

        /// <summary>
        /// Returns the first integer after the exact quoted key, or 0 when the key is missing, the
        /// value is not numeric, or it overflows long, so 0 cannot be told apart from absence.
        /// </summary>
        private static long JsonGetLong(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return 0;
            // The closing quote in the pattern keeps "balance" from matching "balance_xinda", and
            // only leading digits are taken, so 3.9 reads as 3.
            var pattern = "\\\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\\\"\\s*:\\s*(?<v>-?\\d+)";
            var m = System.Text.RegularExpressions.Regex.Match(json, pattern);
            if (!m.Success) return 0;
            return long.TryParse(m.Groups["v"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;
        }

        #endregion

        #region student/me/summary

        /// <summary>
        /// GET /api/student/me/summary?studentId={studentId}
        /// 返回 raw json（用于后续解析）
        /// </summary>
        public async Task<(Dictionary<string, object> Data, string Error)> GetStudentSummaryAsync(int studentId)
        {
            // Fails fast without an HTTP call when no base URL was configured.
            if (string.IsNullOrWhiteSpace(_baseUrl)) return (null, "JavaApiBaseUrl 未配置");
            var url = $"{_baseUrl}/student/me/summary?studentId={studentId}";

            var raw = await IxroVex.Utils.HttpUtils.GetStringAsync(url, null).ConfigureAwait(false);

            // 简化返回：我们主要从 raw 中按需解析两段：
            // {"code":200,"message":...,"data":{...}}
            var m = System.Text.RegularExpressions.Regex.Match(raw, "\\\"data\\\"\\s*:\\s*\\{(?<obj>[\\s\\S]*?)\\}\\s*\\}?\\s*$");
            // Success only requires a "data" key followed by an object somewhere in the response;
            // otherwise the backend's message, then msg, then a fixed text becomes the error.
            if (!m.Success)
            {
                // 回退：可能后端结构不同
                var msg = JsonGetString(raw, "message") ?? JsonGetString(raw, "msg") ?? "获取学生汇总失败";
                return (null, msg);
            }

            // 这里返回 raw，后续用专门的解析方法按需取 books/coin
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["raw"] = raw
            };

            // The dictionary holds only the raw response under the case-insensitive key "raw",
            // which callers pass to the Extract methods.
            return (dict, null);
        }

        /// <summary>
        /// Lazily yields one tuple per book object found in the summary text; it is an iterator, so
        /// nothing is parsed until enumeration.
        /// </summary>
        public static IEnumerable<(long BookId, string Name, string Image)> ExtractBooksFromSummaryRaw(string raw)
        {
            // 提取 "books":[{...}]  (只提取第一个 books 数组，以避免干扰后续字段)
            if (string.IsNullOrWhiteSpace(raw)) yield break;
            // Takes the first "books" array, ending at the first ] that is followed by a comma or
            // closing brace.
            var mb = System.Text.RegularExpressions.Regex.Match(raw, "\\\"books\\\"\\s*:\\s*\\[(?<arr>[\\s\\S]*?)\\]\\s*[,\\}]");
            if (!mb.Success) yield break;
            var arr = mb.Groups["arr"].Value;

            // Each {...} span up to the next } is treated as one book object.
            var objMatches = System.Text.RegularExpressions.Regex.Matches(arr, "\\{(?<obj>[\\s\\S]*?)\\}");
            foreach (System.Text.RegularExpressions.Match om in objMatches)
            {
                var objJson = "{" + om.Groups["obj"].Value + "}";
                long id = JsonGetLong(objJson, "bookid");
                // Objects whose "bookid" is missing, non-numeric or not positive are skipped; name
                // and image default to empty strings, so {"bookid":7,"name":"A"} yields (7, "A",
                // "").
                if (id <= 0) continue;
                string name = JsonGetString(objJson, "name") ?? "";
                string img = JsonGetString(objJson, "image") ?? "";
                yield return (id, name, img);
            }
        }

        /// <summary>
        /// Reads six balances from the first occurrence of each key anywhere in the raw text; a
        /// missing key or an empty input gives 0.
        /// </summary>
        public static (long Available, long BalanceZhenzhi, long BalanceXinda, long BalanceZhuoyue, long BalanceYayi, long BalanceJiankang) ExtractCoinFromSummaryRaw(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return (0, 0, 0, 0, 0, 0);
            long available = JsonGetLong(raw, "balance");
            long z = JsonGetLong(raw, "balance_zhenzhi");
            long x = JsonGetLong(raw, "balance_xinda");
            long zh = JsonGetLong(raw, "balance_zhuoyue");
            long y = JsonGetLong(raw, "balance_yayi");
            long j = JsonGetLong(raw, "balance_jiankang");
            return (available, z, x, zh, y, j);
        }

        /// <summary>
        /// Same lookup as the long version, but a value outside int range fails TryParse and gives
        /// 0.
        /// </summary>
        private static int JsonGetInt(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return 0;
            var pattern = "\\\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\\\"\\s*:\\s*(?<v>-?\\d+)";
            var m = System.Text.RegularExpressions.Regex.Match(json, pattern);
            if (!m.Success) return 0;
            return int.TryParse(m.Groups["v"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;
        }

        /// <summary>
        /// Parses the first number after the key, including fraction and exponent, so 1.5e3 gives
        /// 1500; a value must start with a digit after an optional minus.
        /// </summary>
        private static double JsonGetDouble(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return 0;
            var pattern = "\\\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\\\"\\s*:\\s*(?<v>-?(?:\\d+)(?:\\.\\d+)?(?:[Ee][-+]?\\d+)?)";
            var m = System.Text.RegularExpressions.Regex.Match(json, pattern);
            if (!m.Success) return 0;
            return double.TryParse(m.Groups["v"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;
        }

        /// <summary>从 <paramref name="openQuoteIdx"/> 处的 <c>"</c> 起，跳过 JSON 字符串（含转义），返回其后的下一个下标；若未闭合则返回 <see cref="string.Length"/></summary>
        private static int AdvancePastJsonString(string s, int openQuoteIdx)
        {
            // Scanning starts just after the opening quote.
            int i = openQuoteIdx + 1;
            while (i < s.Length)
            {
                // A backslash always consumes two characters, so an escaped quote cannot close the
                // string; for "a\"b"x from index 0 the result is 6, the index of x.
                if (s[i] == '\\')
                {
                    i += 2;
                    continue;
                }

                if (s[i] == '"')
                    return i + 1;

                i++;
            }

            // Reached for an unterminated string, including one ending in a lone backslash that
            // jumps past the end.
            return s.Length;
        }

        /// <summary>
        /// 取得键 <paramref name="propName"/> 对应数组值的内层文本（不含外层方括号）。
        /// 数组内部可能含 [ ] 与字符串，禁止使用非贪心 <c>\[[\s\S]*?\]</c>（会遇到首个 <c>]</c> 提前截断）。
        /// </summary>
        private static bool TryExtractJsonArrayInner(string json, string propName, out string inner)
        {
            inner = null;
            // Locates the key followed by the opening bracket; the bracket itself is balanced by
            // the scan below, not by the regex.
            var key = "\"" + System.Text.RegularExpressions.Regex.Escape(propName) + "\"\\s*:\\s*\\[";
            var m = System.Text.RegularExpressions.Regex.Match(json, key);
            if (!m.Success)
                return false;

            // open is the first character inside the array, and depth 1 accounts for its opening
            // bracket.
            int open = m.Index + m.Length;
            int depth = 1;
            int p = open;
            // Brackets inside strings are skipped with the string, so only structural brackets
            // change depth.
            while (p < json.Length && depth > 0)
            {
                char c = json[p];
                if (c == '"')
                {
                    p = AdvancePastJsonString(json, p);
                    continue;
                }

                if (c == '[')
                {
                    depth++;
                    p++;
                    continue;
                }

                if (c == ']')
                {
                    depth--;
                    p++;
                    if (depth == 0)
                    {
                        // p already points past the closing bracket, so the length excludes it:
                        // for {"a":[1,[2]]} open is 6, p is 12, and inner is 1,[2].
                        inner = json.Substring(open, p - 1 - open);
                        return true;
                    }

                    continue;
                }

                p++;
            }

            // An array with no matching closing bracket leaves inner null.
            return false;
        }

        /// <summary>
        /// GET /api/coin/record/summary?studentId=&amp;page=&amp;pageSize=
        /// 解析 <c>student</c>、<c>balances</c>、<c>transactions</c>。
        /// </summary>
        public async Task<(string StudentName, long BalanceAvailable, long BalanceTotal, long BalanceFrozen, List<CoinTransactionRow> Rows, string Error)> GetCoinRecordSummaryAsync(
            int studentId, int page = 1, int pageSize = 100)
        {
            if (string.IsNullOrWhiteSpace(_baseUrl))
                return (null, 0, 0, 0, null, "JavaApiBaseUrl 未配置");

            var url = $"{_baseUrl}/coin/record/summary?studentId={studentId}&page={page}&pageSize={pageSize}";
            var raw = await IxroVex.Utils.HttpUtils.GetStringAsync(url, null).ConfigureAwait(false);

            Dictionary<string, object> root;
            try
            {
                // MaxJsonLength is raised so large transaction pages are not rejected by the
                // serializer's default size limit.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                root = ser.DeserializeObject(raw) as Dictionary<string, object>;
            }
            catch
            {
                return (null, 0, 0, 0, null, "获取积分记录失败：响应不是合法 JSON");
            }

            if (root == null)
                return (null, 0, 0, 0, null, "获取积分记录失败：数据格式错误");

            // The code goes through decimal so any numeric type the serializer produces converts;
            // a missing or null code becomes 0 and is treated as a failure.
            int code = root.ContainsKey("code") && root["code"] != null ? Convert.ToInt32(Convert.ToDecimal(root["code"])) : 0;
            if (code != 200)
            {
                var msg = DictStr(root, "message");
                if (string.IsNullOrEmpty(msg)) msg = DictStr(root, "msg");
                return (null, 0, 0, 0, null, string.IsNullOrEmpty(msg) ? "获取积分记录失败" : msg);
            }

            // A data value that is absent or not an object ends the call with an error; student,
            // balances and transactions inside it are each optional.
            var data = (root.ContainsKey("data") ? root["data"] : null) as Dictionary<string, object>;
            if (data == null)
                return (null, 0, 0, 0, null, "获取积分记录失败：缺少 data");

            string name = "";
            // Without a student object the name stays empty rather than null, so null is returned
            // as the name only on errors.
            if (data.TryGetValue("student", out var stuObj) && stuObj is Dictionary<string, object> st)
                name = DictStr(st, "name");

            long available = 0, total = 0, frozen = 0;
            if (data.TryGetValue("balances", out var baObj) && baObj is Dictionary<string, object> ba)
            {
                available = ToLongLoose(ba, "available");
                total = ToLongLoose(ba, "balance");
                frozen = ToLongLoose(ba, "frozen");
            }

            var list = new List<CoinTransactionRow>();
            // JSON arrays are matched through IList, so the element type the serializer uses for
            // arrays is not relied on.
            if (data.TryGetValue("transactions", out var txObj) && txObj is System.Collections.IList items)
            {
                foreach (var item in items)
                {
                    // Entries that are not objects are skipped instead of failing the whole list.
                    if (!(item is Dictionary<string, object> row)) continue;
                    list.Add(new CoinTransactionRow
                    {
                        CurrencyName = DictStr(row, "currencyName"),
                        Amount = ToDoubleLoose(row, "amount"),
                        BalanceAfter = ToLongLoose(row, "balanceAfter"),
                        Reason = DictStr(row, "reason"),
                        Type = (int)ToLongLoose(row, "type"),
                        CreateTimeRaw = ToLongLoose(row, "createTime")
                    });
                }
            }

            // On success Rows is never null, though it may be empty.
            return (name, available, total, frozen, list, null);
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value, so callers need no null
        /// checks.
        /// </summary>
        private static string DictStr(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return "";
            return d[key].ToString();
        }

        /// <summary>
        /// Converts a loosely typed value to long, falling back to 0 when every conversion fails.
        /// </summary>
        private static long ToLongLoose(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            var o = d[key];
            if (o is long l) return l;
            if (o is int i) return i;
            // A decimal is truncated toward zero by the cast, so 2.7 gives 2, while doubles and
            // floats are rounded by Math.Round.
            if (o is decimal de) return (long)de;
            if (o is double db) return (long)Math.Round(db);
            if (o is float f) return (long)Math.Round(f);
            // NumberStyles.Any accepts strings such as "1,234" or "12.0" with the invariant
            // culture, but "12.5" fails here and drops to the fallback.
            if (long.TryParse(o.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var p)) return p;
            try
            {
                // Convert.ToInt64 rounds the decimal, so the string "12.7" gives 13 rather than
                // the truncation used for boxed decimals.
                return Convert.ToInt64(Convert.ToDecimal(o, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads a numeric field as double, used for amounts that may carry fractions; missing,
        /// null or unparseable values give 0.
        /// </summary>
        private static double ToDoubleLoose(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            var o = d[key];
            // Any boxed numeric type converts directly.
            if (o is double || o is float || o is decimal || o is int || o is long)
                return Convert.ToDouble(o);
            // Strings are parsed with the invariant culture and NumberStyles.Any, so "1,234.5"
            // gives 1234.5.
            if (double.TryParse(o.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var p)) return p;
            return 0;
        }

        #endregion
    }
}
