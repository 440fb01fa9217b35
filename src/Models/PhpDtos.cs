/*
 * Plain data holders for teachers, classes, students, recitation books and logs, coin transactions
 * and desk views, with no logic beyond starting two lists out empty. The public classes use typed
 * properties. The internal classes keep lowercase names such as code, msg and data, and hold
 * nested values as untyped object or string-keyed dictionaries, so getting typed values out of
 * them takes casting or conversion.
 */
using System.Collections.Generic;

namespace IxroVex.Models
{
    public sealed class TeacherUser
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
        public string Nickname { get; set; }
        public string Tel { get; set; }
        public string Role { get; set; }
        public string HeadImgUrl { get; set; }
    }

    public sealed class ClassItem
    {
        public int ClassId { get; set; }
        public string Title { get; set; }
        public string Year { get; set; }
        public string ClassNo { get; set; }
        /// <summary>
        /// IsAdmin is an int, not a bool, here and in the desk classes; this code gives no meaning
        /// to particular values.
        /// </summary>
        public int IsAdmin { get; set; }
        public string Subject { get; set; }
    }

    public sealed class StudentItem
    {
        public int StudentId { get; set; }
        public string StudentNo { get; set; }
        public string Name { get; set; }
        public string Sex { get; set; }
        public string Photo { get; set; }
        public string Job { get; set; }
    }

    /// <summary>背诵书本。</summary>
    public sealed class ReciteBookItem
    {
        /// <summary>
        /// BookId is the only long id in this file; every other id is an int.
        /// </summary>
        public long BookId { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
    }

    public sealed class ReciteBookProgressRow
    {
        public int StudentId { get; set; }
        public string Name { get; set; }
        public string Photo { get; set; }
        public int RecitedCount { get; set; }
        public int ContentCount { get; set; }
        /// <summary>
        /// Progress is stored, not derived: nothing here computes it from RecitedCount and
        /// ContentCount, and this code does not fix whether it is a fraction or a percent.
        /// </summary>
        public double Progress { get; set; }
    }

    public sealed class ReciteStudentBookLogItem
    {
        public int LogId { get; set; }
        public int ContentId { get; set; }
        public string ContentName { get; set; }
        /// <summary>
        /// CreateTimeUnix is an int, so it cannot hold values above 2,147,483,647, while the other
        /// time fields in this file use long.
        /// </summary>
        public int CreateTimeUnix { get; set; }
        public double TotalScore { get; set; }
    }

    /// <summary>某学生的背诵进度。</summary>
    public sealed class StudentReciteProgress
    {
        public int StudentId { get; set; }
        public string Name { get; set; }
        public int RecitedCount { get; set; }
        public int ContentCount { get; set; }
        public double Progress { get; set; }
    }

    /// <summary>交易流水一行。</summary>
    public sealed class CoinTransactionRow
    {
        public string CurrencyName { get; set; }
        /// <summary>
        /// Amount is a double while BalanceAfter is a whole-number long, and Type is a bare int and
        /// CreateTimeRaw a long with no stated unit; none of them is interpreted here.
        /// </summary>
        public double Amount { get; set; }
        public long BalanceAfter { get; set; }
        public string Reason { get; set; }
        public int Type { get; set; }
        public long CreateTimeRaw { get; set; }
    }

    /// <summary>学生积分汇总项。</summary>
    public sealed class CoinSummary
    {
        public int StudentId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Balance and the five per-category totals are separate fields; nothing here requires them
        /// to add up.
        /// </summary>
        public long Balance { get; set; }
        public long ZhenZhi { get; set; }
        public long XinDa { get; set; }
        public long ZhuoYue { get; set; }
        public long YaYi { get; set; }
        public long JianKang { get; set; }
    }

    public sealed class DeskOverview
    {
        public string AssetsUrl { get; set; }
        public int ClassId { get; set; }
        public string ClassTitle { get; set; }
        public string Subject { get; set; }
        public int IsAdmin { get; set; }
        /// <summary>
        /// Teachers starts as an empty list so a new instance can be iterated without a null check,
        /// though a deserializer or caller can still set it to null.
        /// </summary>
        public List<DeskTeacherRow> Teachers { get; set; } = new List<DeskTeacherRow>();
    }

    public sealed class DeskTeacherRow
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Subject { get; set; }
        public int IsAdmin { get; set; }
    }

    public sealed class DeskSeatStudent
    {
        public int StudentId { get; set; }
        public string StudentNo { get; set; }
        public string Name { get; set; }
        public string PhotoUrl { get; set; }
        /// <summary>
        /// SeatRow and SeatCol are plain ints with no range or starting index fixed by this code.
        /// </summary>
        public int SeatRow { get; set; }
        public int SeatCol { get; set; }
        public string GroupName { get; set; }
        public string Job { get; set; }
        /// <summary>总可用余额。</summary>
        public int AvailableBalance { get; set; }
        /// <summary>
        /// No code here sums CurrencyBalances into AvailableBalance, so the two can differ; like
        /// Teachers, the list starts empty.
        /// </summary>
        public List<DeskCurrencyBalance> CurrencyBalances { get; set; } = new List<DeskCurrencyBalance>();
    }

    public sealed class DeskCurrencyBalance
    {
        public int CurrencyId { get; set; }
        /// <summary>
        /// Balance and AvailableBalance are kept apart for each currency, and this code does not
        /// relate them.
        /// </summary>
        public int Balance { get; set; }
        public int AvailableBalance { get; set; }
    }

    public sealed class DeskCurrencyType
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
    }

    public sealed class DeskDepartment
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int IsAdmin { get; set; }
    }

    public sealed class DeskDeductionReason
    {
        public int Id { get; set; }
        public string RuleName { get; set; }
        public string BehaviorDesc { get; set; }
        public int DeductionPoints { get; set; }
        public int CurrencyId { get; set; }
        public string CurrencyName { get; set; }
        /// <summary>
        /// Image is kept alongside ImageUrl; nothing here builds one from the other.
        /// </summary>
        public string Image { get; set; }
        /// <summary>完整图片 URL。</summary>
        public string ImageUrl { get; set; }
    }

    public sealed class DeskRankingTodayRow
    {
        public int StudentId { get; set; }
        public string Name { get; set; }
        public string PhotoUrl { get; set; }
        /// <summary>
        /// TodayDelta is a signed int, so it can hold a drop as well as a gain.
        /// </summary>
        public int TodayDelta { get; set; }
        public string LevelName { get; set; }
    }

    /// <summary>课堂背诵完成情况一行。</summary>
    public sealed class DeskReciteTodayRow
    {
        public int StudentId { get; set; }
        public string StudentName { get; set; }
        public string BookName { get; set; }
        public string ContentName { get; set; }
        public double TotalScore { get; set; }
        public long CreateTime { get; set; }
    }

    public sealed class DeskRankingBalanceRow
    {
        public int StudentId { get; set; }
        public string Name { get; set; }
        public string PhotoUrl { get; set; }
        public int AvailableBalance { get; set; }
    }

    public sealed class DeskRankingReciteRow
    {
        public int StudentId { get; set; }
        public string Name { get; set; }
        public string PhotoUrl { get; set; }
        /// <summary>
        /// TotalScore is a double and AllCount an int count; no average is computed here.
        /// </summary>
        public double TotalScore { get; set; }
        public int AllCount { get; set; }
    }

    public sealed class RandomPickStudent
    {
        public int StudentId { get; set; }
        public string Name { get; set; }
        public string PhotoUrl { get; set; }
    }

    internal sealed class PhpResult
    {
        public int code { get; set; }
        public string msg { get; set; }
        /// <summary>
        /// data is typed as object, so its shape depends on the call and whoever reads it has to
        /// cast or convert it.
        /// </summary>
        public object data { get; set; }
    }

    internal sealed class PhpLoginResponse
    {
        public string token { get; set; }
        /// <summary>
        /// usrinfo holds user fields as a string-keyed dictionary of untyped values rather than as
        /// a TeacherUser.
        /// </summary>
        public Dictionary<string, object> usrinfo { get; set; }
    }

    internal sealed class PhpClassesMyResponse
    {
        /// <summary>
        /// Each list entry is a raw dictionary, not a ClassItem.
        /// </summary>
        public List<Dictionary<string, object>> list { get; set; }
    }

    internal sealed class PhpStudentsResponseBody
    {
        /// <summary>
        /// The @ prefix lets the C# keyword class serve as the property name, so the property
        /// matches a member called class by name.
        /// </summary>
        public Dictionary<string, object> @class { get; set; }
        public int isadmin { get; set; }
        public string subject { get; set; }
        public List<Dictionary<string, object>> students { get; set; }
    }
}
