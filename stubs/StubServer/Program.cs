// Stand-in for the school platform's PHP API and Java API servers, which are not in this repository.
// It serves only the routes that src/Api/PhpApiClient.cs and src/Api/JavaApiClient.cs call, plus the
// phone's side of the QR login, from in-memory state seeded from seed.json. Not the real servers.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:18080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});
var app = builder.Build();

var dir = AppContext.BaseDirectory;
var db = JsonSerializer.Deserialize<Db>(File.ReadAllText(Path.Combine(dir, "seed.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
db.Init();
var placeholder = File.ReadAllBytes(Path.Combine(dir, "placeholder.png"));
var releaseZip = BuildReleaseZip(db.Release);
var releaseSha = Convert.ToHexString(SHA256.HashData(releaseZip)).ToLowerInvariant();
var tokens = new Dictionary<string, int>();
var scans = new Dictionary<string, string?>(); // sid -> token once confirmed
var gate = new object();

IResult Ok(object? data, string msg = "ok") => Results.Json(new { code = 1, msg, data });
IResult Fail(string msg) => Results.Json(new { code = 0, msg, data = (object?)null });
IResult JavaOk(object data) => Results.Json(new { code = 200, msg = "ok", data });
IResult JavaFail(int code, string msg) => Results.Json(new { code, msg });
string Media(HttpRequest req, string? path) => string.IsNullOrEmpty(path) ? "" : $"{req.Scheme}://{req.Host}/media{path}";

string Issue(Teacher t)
{
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = t.Id;
    return token;
}

object UsrInfo(Teacher t) => new { id = t.Id, userid = t.UserId, username = t.Username, nickname = t.Nickname, tel = t.Tel, role = t.Role, headimgurl = t.HeadImgUrl };

Teacher? CheckPassword(JsonNode? body) =>
    db.Teachers.FirstOrDefault(t => t.Username == (string?)body?["account"]
        && string.Equals(t.Password, (string?)body?["password"], StringComparison.OrdinalIgnoreCase));

// Runs a handler under the state lock for a signed-in teacher; an unknown token is refused.
IResult Authed(HttpRequest req, Func<Teacher, IResult> handler)
{
    lock (gate)
    {
        var t = tokens.TryGetValue(req.Headers["token"].ToString(), out var id) ? db.Teachers.First(x => x.Id == id) : null;
        return t == null ? Results.Json(new { code = 401, msg = "登录已失效，请重新登录" }, statusCode: 401) : handler(t);
    }
}

// The same for a handler scoped to one class that the teacher teaches.
IResult InClass(HttpRequest req, int classId, Func<Teacher, ClassRoom, ClassTeacher, IResult> handler) => Authed(req, t =>
{
    var c = db.Classes.FirstOrDefault(x => x.Id == classId);
    var ct = c?.Teachers.FirstOrDefault(x => x.TeacherId == t.Id);
    return c == null || ct == null ? Fail("无权访问该班级") : handler(t, c, ct);
});

async Task<JsonNode?> Body(HttpRequest req) => await JsonNode.ParseAsync(req.Body);

var api = app.MapGroup("/api");

api.MapPost("/user/login", async (HttpRequest req) =>
{
    var body = await Body(req);
    lock (gate)
    {
        var t = CheckPassword(body);
        return t == null ? Fail("账号或密码错误") : Ok(new { token = Issue(t), usrinfo = UsrInfo(t) });
    }
});

api.MapPost("/desktop/scan/create", () =>
{
    lock (gate)
    {
        var sid = Guid.NewGuid().ToString("N");
        scans[sid] = null;
        return Ok(new { sid });
    }
});

api.MapGet("/desktop/scan/poll", (string sid) =>
{
    lock (gate)
    {
        if (!scans.TryGetValue(sid, out var token)) return Fail("二维码已失效，请重新获取");
        if (token == null) return Ok(new { status = "pending" });
        scans.Remove(sid);
        return Ok(new { status = "confirmed", token, usrinfo = UsrInfo(db.Teachers.First(x => x.Id == tokens[token])) });
    }
});

// The phone's side: the teacher app confirms a scanned session with the teacher's account and md5 password.
api.MapPost("/desktop/scan/confirm", async (HttpRequest req) =>
{
    var body = await Body(req);
    lock (gate)
    {
        var sid = (string?)body?["sid"] ?? "";
        if (!scans.ContainsKey(sid)) return Fail("二维码已失效，请重新获取");
        var t = CheckPassword(body);
        if (t == null) return Fail("账号或密码错误");
        scans[sid] = Issue(t);
        return Ok(null, "已确认登录");
    }
});

api.MapGet("/app/update/check", (int build, string package) =>
{
    var r = db.Release;
    bool has = r.Package == package && r.VersionCode > build;
    return Ok(new { hasupdate = has, versionname = r.VersionName, versioncode = r.VersionCode, downloadurl = r.File, releasenotes = r.Notes, sha256 = releaseSha });
});

api.MapGet("/classes/my", (HttpRequest req) => Authed(req, t => Ok(new
{
    list = db.Classes.SelectMany(c => c.Teachers.Where(x => x.TeacherId == t.Id)
        .Select(x => new { classid = c.Id, title = c.Title, year = c.Year, classno = c.ClassNo, isadmin = x.IsAdmin, subject = x.Subject }))
})));

api.MapGet("/desk/overview", (HttpRequest req, int classid) => InClass(req, classid, (t, c, ct) => Ok(new
{
    assetsurl = Media(req, "/"),
    classid = c.Id,
    classtitle = c.Title,
    subject = ct.Subject,
    isadmin = ct.IsAdmin,
    teachers = c.Teachers.Select(x => new { userid = x.TeacherId, username = db.Teachers.First(y => y.Id == x.TeacherId).Nickname, subject = x.Subject, isadmin = x.IsAdmin })
})));

api.MapGet("/desk/seatgrid", (HttpRequest req, int classid) => InClass(req, classid, (t, c, ct) => Ok(new
{
    cols = c.Cols,
    list = db.StudentsOf(c.Id).Select(s => new
    {
        studentid = s.Id, studentno = s.StudentNo, name = s.Name, photourl = Media(req, s.Photo), seatrow = s.SeatRow, seatcol = s.SeatCol,
        groupname = s.Group, job = s.Job, availablebalance = s.Available,
        currencybalances = s.Balances.Select(b => new { currencyid = b.Key, balance = b.Value, availablebalance = b.Value })
    })
})));

api.MapGet("/desk/currencies", (HttpRequest req) => Authed(req, t => Ok(new
{
    list = db.Currencies.Select(c => new { id = c.Id, code = c.Code, name = c.Name, color = c.Color })
})));

api.MapGet("/desk/recite/today", (HttpRequest req, int classid) => InClass(req, classid, (t, c, ct) => Ok(new
{
    list = db.ReciteLogs.Where(l => db.Student(l.StudentId)?.ClassId == c.Id && Db.IsToday(l.CreateTime * 1000))
        .OrderByDescending(l => l.CreateTime)
        .Select(l => new
        {
            studentid = l.StudentId, studentname = db.Student(l.StudentId)!.Name, bookname = db.Book(l.BookId).Name,
            contentname = db.Book(l.BookId).Contents.First(x => x.Id == l.ContentId).Name, totalscore = l.Score, createtime = l.CreateTime
        })
})));

api.MapGet("/desk/ranking/balance", (HttpRequest req, int classid) => InClass(req, classid, (t, c, ct) => Ok(new
{
    list = db.StudentsOf(c.Id).OrderByDescending(s => s.Available)
        .Select(s => new { studentid = s.Id, name = s.Name, photourl = Media(req, s.Photo), availablebalance = s.Available })
})));

api.MapGet("/desk/ranking/recite", (HttpRequest req, int classid) => InClass(req, classid, (t, c, ct) => Ok(new
{
    list = db.StudentsOf(c.Id)
        .Select(s => new { studentid = s.Id, name = s.Name, photourl = Media(req, s.Photo),
            totalscore = db.ReciteLogs.Where(l => l.StudentId == s.Id).Sum(l => l.Score), allcount = db.ReciteLogs.Count(l => l.StudentId == s.Id) })
        .OrderByDescending(x => x.totalscore)
})));

api.MapGet("/desk/ranking/today", (HttpRequest req, int classid, int currencyid) => InClass(req, classid, (t, c, ct) => Ok(new
{
    list = db.StudentsOf(c.Id)
        .Select(s => (s, today: db.Transactions.Where(x => x.StudentId == s.Id && x.CurrencyId == currencyid && Db.IsToday(x.CreateTime)).ToList()))
        .Where(x => x.today.Count > 0)
        .Select(x => new { studentid = x.s.Id, name = x.s.Name, photourl = Media(req, x.s.Photo), todaydelta = x.today.Sum(y => y.Amount), levelname = "" })
        .OrderByDescending(x => x.todaydelta)
})));

api.MapPost("/desk/students/add", async (HttpRequest req) =>
{
    var body = await Body(req);
    return InClass(req, (int?)body?["classid"] ?? 0, (t, c, ct) =>
    {
        if (ct.IsAdmin != 1) return Fail("只有班主任可以添加学生");
        var names = body!["names"]?.AsArray().Select(n => ((string?)n ?? "").Trim()).ToList() ?? new List<string>();
        var failed = new List<string>();
        int ok = 0;
        foreach (var name in names)
        {
            if (name.Length == 0 || db.StudentsOf(c.Id).Any(s => s.Name == name))
            {
                failed.Add(name);
                continue;
            }

            db.Students.Add(new Student
            {
                Id = db.Students.Max(s => s.Id) + 1, ClassId = c.Id, Name = name,
                StudentNo = (db.StudentsOf(c.Id).Count() + 1).ToString("00"),
                Balances = db.Currencies.ToDictionary(x => x.Id, x => 0)
            });
            ok++;
        }

        var msg = $"成功 {ok} 人，失败 {failed.Count} 人" + (failed.Count > 0 ? "（重名或为空：" + string.Join("、", failed) + "）" : "");
        return Ok(new { successcount = ok, failcount = failed.Count }, msg);
    });
});

api.MapGet("/desk/groups", (HttpRequest req, int classid) => InClass(req, classid, (t, c, ct) => Ok(new
{
    list = db.StudentsOf(c.Id).Select(s => new { studentid = s.Id, studentno = s.StudentNo, name = s.Name, groupname = s.Group })
})));

api.MapPost("/desk/groups/set", async (HttpRequest req) =>
{
    var body = await Body(req);
    return InClass(req, (int?)body?["classid"] ?? 0, (t, c, ct) =>
    {
        int updated = 0;
        foreach (var item in body!["items"]?.AsArray() ?? new JsonArray())
        {
            var s = db.StudentsOf(c.Id).FirstOrDefault(x => x.Id == ((int?)item?["studentid"] ?? 0));
            if (s == null) continue;
            s.Group = ((string?)item?["groupname"] ?? "").Trim();
            updated++;
        }

        return Ok(new { updated });
    });
});

// Copies groups onto the target class: matched by student number first, then by name; unmatched students keep theirs.
api.MapPost("/desk/groups/copy", async (HttpRequest req) =>
{
    var body = await Body(req);
    int from = (int?)body?["fromclassid"] ?? 0;
    return InClass(req, (int?)body?["toclassid"] ?? 0, (t, c, ct) =>
    {
        if (db.Classes.FirstOrDefault(x => x.Id == from)?.Teachers.Any(x => x.TeacherId == t.Id) != true) return Fail("无权访问来源班级");
        var source = db.StudentsOf(from).ToList();
        int updated = 0;
        foreach (var s in db.StudentsOf(c.Id))
        {
            var m = source.FirstOrDefault(x => x.StudentNo != "" && x.StudentNo == s.StudentNo) ?? source.FirstOrDefault(x => x.Name == s.Name);
            if (m == null) continue;
            s.Group = m.Group;
            updated++;
        }

        return Ok(new { updated });
    });
});

api.MapGet("/desk/deduction/reasons", (HttpRequest req) => Authed(req, t => Ok(new
{
    list = db.DeductionReasons.Select(r => new
    {
        id = r.Id, rulename = r.RuleName, behaviordesc = r.BehaviorDesc, deductionpoints = r.DeductionPoints, currencyid = r.CurrencyId,
        currencyname = db.Currencies.First(x => x.Id == r.CurrencyId).Name, image = r.Image, imageurl = string.IsNullOrEmpty(r.Image) ? null : Media(req, r.Image)
    })
})));

api.MapPost("/desk/deduct", async (HttpRequest req) =>
{
    var body = await Body(req);
    return InClass(req, (int?)body?["classid"] ?? 0, (t, c, ct) =>
    {
        var reason = db.DeductionReasons.FirstOrDefault(r => r.Id == ((int?)body!["reasonid"] ?? 0));
        if (reason == null) return Fail("扣分项不存在");
        var ids = body!["studentids"]?.AsArray().Select(n => (int?)n ?? 0).Distinct().ToList() ?? new List<int>();
        var students = ids.Select(id => db.StudentsOf(c.Id).FirstOrDefault(s => s.Id == id)).ToList();
        if (students.Count == 0 || students.Any(s => s == null)) return Fail("请选择本班学生");
        foreach (var s in students) db.Record(s!, reason.CurrencyId, -reason.DeductionPoints, reason.RuleName, 2);
        return Ok(new { count = students.Count });
    });
});

api.MapGet("/extraclass/teacher/groups", (HttpRequest req) => Authed(req, t => Ok(new
{
    list = db.InterestGroups.Where(g => g.TeacherId == t.Id).Select(g => new { groupid = g.Id, title = g.Title, icon = g.Icon })
})));

// A head teacher sees every interest group that has students of the class they lead.
api.MapGet("/extraclass/homeroom/groups", (HttpRequest req) => Authed(req, t => Ok(new
{
    list = db.Classes.Where(c => c.Teachers.Any(x => x.TeacherId == t.Id && x.IsAdmin == 1))
        .SelectMany(c => db.InterestGroups.Where(g => g.Students.Any(id => db.Student(id)?.ClassId == c.Id))
            .Select(g => new { classid = c.Id, classtitle = c.Title, groupid = g.Id, grouptitle = g.Title, icon = g.Icon }))
})));

api.MapGet("/extraclass/attendance/matrix", (HttpRequest req, int groupid, string date, int? classid) => Authed(req, t =>
{
    var g = db.InterestGroups.FirstOrDefault(x => x.Id == groupid);
    if (g == null) return Fail("兴趣小组不存在");
    bool homeroom = classid.HasValue && db.Classes.Any(c => c.Id == classid && c.Teachers.Any(x => x.TeacherId == t.Id && x.IsAdmin == 1));
    if (g.TeacherId != t.Id && !homeroom) return Fail("无权查看该兴趣小组");
    int Status(int sid, int lesson) =>
        db.Attendance.FirstOrDefault(a => a.GroupId == g.Id && a.Date == date && a.Lesson == lesson && a.StudentId == sid)?.Status ?? -1;
    return Ok(new
    {
        list = g.Students.Select(id => db.Student(id)!).Where(s => classid == null || s.ClassId == classid).Select(s => new
        {
            studentid = s.Id, student_no = s.StudentNo, name = s.Name, sex = s.Sex, photo = s.Photo,
            lesson1 = Status(s.Id, 1), lesson2 = Status(s.Id, 2), lesson3 = Status(s.Id, 3)
        })
    });
}));

api.MapPost("/extraclass/attendance/save", async (HttpRequest req) =>
{
    var body = await Body(req);
    return Authed(req, t =>
    {
        var g = db.InterestGroups.FirstOrDefault(x => x.Id == ((int?)body?["groupid"] ?? 0));
        if (g == null || g.TeacherId != t.Id) return Fail("无权为该兴趣小组点名");
        int lesson = (int?)body!["lesson"] ?? 0;
        var date = (string?)body["date"] ?? "";
        if (lesson < 1 || lesson > 3 || !DateTime.TryParseExact(date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _))
            return Fail("日期或课次无效");
        foreach (var item in body["items"]?.AsArray() ?? new JsonArray())
        {
            int sid = (int?)item?["studentid"] ?? 0, status = (int?)item?["status"] ?? -1;
            if (!g.Students.Contains(sid) || status < 0 || status > 2) continue;
            db.Attendance.RemoveAll(a => a.GroupId == g.Id && a.Date == date && a.Lesson == lesson && a.StudentId == sid);
            db.Attendance.Add(new Attendance { GroupId = g.Id, Date = date, Lesson = lesson, StudentId = sid, Status = status });
        }

        return Ok(null, "已保存");
    });
});

api.MapGet("/recite/class/books", (HttpRequest req, int classid) => InClass(req, classid, (t, c, ct) => Ok(new
{
    list = db.Books.Select(b => new { b, n = db.ReciteLogs.Where(l => l.BookId == b.Id && db.Student(l.StudentId)?.ClassId == c.Id).Select(l => l.StudentId).Distinct().Count() })
        .Where(x => x.n > 0)
        .Select(x => new { bookid = x.b.Id, name = x.b.Name, image = x.b.Image, studentcount = x.n })
})));

api.MapGet("/recite/class/progress", (HttpRequest req, int classid, long bookid) => InClass(req, classid, (t, c, ct) =>
{
    var book = db.Books.FirstOrDefault(b => b.Id == bookid);
    if (book == null) return Fail("图书不存在");
    return Ok(new
    {
        list = db.StudentsOf(c.Id).Select(s =>
        {
            int done = db.ReciteLogs.Where(l => l.StudentId == s.Id && l.BookId == bookid).Select(l => l.ContentId).Distinct().Count();
            return new { studentid = s.Id, name = s.Name, photo = s.Photo, recitedcount = done, contentcount = book.Contents.Count,
                progress = book.Contents.Count == 0 ? 0 : (double)done / book.Contents.Count };
        })
    });
}));

api.MapGet("/recite/class/logs", (HttpRequest req, int classid, long bookid, int studentid) => InClass(req, classid, (t, c, ct) =>
{
    var book = db.Books.FirstOrDefault(b => b.Id == bookid);
    if (book == null || db.Student(studentid)?.ClassId != c.Id) return Fail("学生或图书不存在");
    return Ok(new
    {
        list = db.ReciteLogs.Where(l => l.StudentId == studentid && l.BookId == bookid).OrderByDescending(l => l.CreateTime).Select(l => new
        {
            logid = l.Id, contentid = l.ContentId, contentname = book.Contents.First(x => x.Id == l.ContentId).Name, createtimeunix = l.CreateTime, totalscore = l.Score
        })
    });
}));

var java = app.MapGroup("/java/api");

// JavaApiClient reads the summary with regular expressions: "data" has to be the last key of the reply.
java.MapGet("/student/me/summary", (int studentId) =>
{
    lock (gate)
    {
        var s = db.Student(studentId);
        if (s == null) return JavaFail(404, "学生不存在");
        var data = new Dictionary<string, object?>
        {
            ["studentid"] = s.Id,
            ["name"] = s.Name,
            ["books"] = db.Books.Where(b => db.ReciteLogs.Any(l => l.StudentId == s.Id && l.BookId == b.Id))
                .Select(b => new { bookid = b.Id, name = b.Name, image = b.Image }),
            ["balance"] = s.Available
        };
        foreach (var c in db.Currencies) data["balance_" + c.Code] = s.Balances.GetValueOrDefault(c.Id);
        return JavaOk(data);
    }
});

java.MapGet("/coin/record/summary", (int studentId, int? page, int? pageSize) =>
{
    lock (gate)
    {
        var s = db.Student(studentId);
        if (s == null) return JavaFail(404, "学生不存在");
        int size = Math.Max(1, pageSize ?? 100), skip = (Math.Max(1, page ?? 1) - 1) * size;
        var all = db.Transactions.Where(x => x.StudentId == s.Id).OrderByDescending(x => x.CreateTime).ToList();
        return JavaOk(new
        {
            student = new { studentid = s.Id, name = s.Name },
            balances = new { available = s.Available, balance = s.Available, frozen = 0 },
            total = all.Count,
            transactions = all.Skip(skip).Take(size).Select(x => new
            {
                currencyName = db.Currencies.First(c => c.Id == x.CurrencyId).Name, amount = x.Amount, balanceAfter = x.BalanceAfter,
                reason = x.Reason, type = x.Type, createTime = x.CreateTime
            })
        });
    }
});

// Media: the release package, and one placeholder picture for every photo, cover and reason image that the state names.
app.MapGet("/media/{**path}", (string path) =>
{
    path = "/" + path;
    if (path == db.Release.File) return Results.Bytes(releaseZip, "application/zip");
    lock (gate)
    {
        bool known = db.Students.Any(s => s.Photo == path) || db.Teachers.Any(t => t.HeadImgUrl == path)
            || db.Books.Any(b => b.Image == path) || db.DeductionReasons.Any(r => r.Image == path);
        return known ? Results.Bytes(placeholder, "image/png") : Results.NotFound();
    }
});

app.Run();

static byte[] BuildReleaseZip(Release r)
{
    using var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
    {
        using var w = new StreamWriter(zip.CreateEntry("IxroVex/更新说明.txt").Open(), Encoding.UTF8);
        w.Write($"{r.VersionName}（build {r.VersionCode}）\n{r.Notes}\n");
    }

    return ms.ToArray();
}

class Db
{
    public List<Teacher> Teachers { get; set; } = new();
    public List<ClassRoom> Classes { get; set; } = new();
    public List<Currency> Currencies { get; set; } = new();
    public List<Student> Students { get; set; } = new();
    public List<Txn> Transactions { get; set; } = new();
    public List<Reason> DeductionReasons { get; set; } = new();
    public List<InterestGroup> InterestGroups { get; set; } = new();
    public List<Attendance> Attendance { get; set; } = new();
    public List<Book> Books { get; set; } = new();
    public List<ReciteLog> ReciteLogs { get; set; } = new();
    public Release Release { get; set; } = new();

    /// <summary>Seeded times are days before now; seeded transactions are applied to the seeded balances in order.</summary>
    public void Init()
    {
        var now = DateTimeOffset.Now;
        var seeded = Transactions;
        Transactions = new List<Txn>();
        foreach (var x in seeded)
            Record(Student(x.StudentId)!, x.CurrencyId, x.Amount, x.Reason, 1, now.AddDays(-x.DaysAgo).ToUnixTimeMilliseconds());
        foreach (var l in ReciteLogs) l.CreateTime = now.AddDays(-l.DaysAgo).ToUnixTimeSeconds();
        foreach (var a in Attendance) a.Date = now.AddDays(-a.DaysAgo).ToString("yyyy-MM-dd");
    }

    public Student? Student(int id) => Students.FirstOrDefault(s => s.Id == id);
    public IEnumerable<Student> StudentsOf(int classId) => Students.Where(s => s.ClassId == classId);
    public Book Book(long id) => Books.First(b => b.Id == id);
    public static bool IsToday(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.Date == DateTime.Today;

    /// <summary>Changes one currency balance and records the transaction (type 1 award, 2 deduction).</summary>
    public void Record(Student s, int currencyId, int amount, string reason, int type, long? ms = null)
    {
        s.Balances[currencyId] = s.Balances.GetValueOrDefault(currencyId) + amount;
        Transactions.Add(new Txn
        {
            StudentId = s.Id, CurrencyId = currencyId, Amount = amount, BalanceAfter = s.Balances[currencyId], Reason = reason, Type = type,
            CreateTime = ms ?? DateTimeOffset.Now.ToUnixTimeMilliseconds()
        });
    }
}

class Teacher
{
    public int Id { get; set; }
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Role { get; set; } = "";
    public string HeadImgUrl { get; set; } = "";
    public string Password { get; set; } = "";
}

class ClassRoom
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Year { get; set; } = "";
    public string ClassNo { get; set; } = "";
    public int Cols { get; set; }
    public List<ClassTeacher> Teachers { get; set; } = new();
}

class ClassTeacher
{
    public int TeacherId { get; set; }
    public string Subject { get; set; } = "";
    public int IsAdmin { get; set; }
}

class Currency
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
}

class Student
{
    public int Id { get; set; }
    public int ClassId { get; set; }
    public string StudentNo { get; set; } = "";
    public string Name { get; set; } = "";
    public string Sex { get; set; } = "";
    public string Photo { get; set; } = "";
    public int SeatRow { get; set; }
    public int SeatCol { get; set; }
    public string Group { get; set; } = "";
    public string Job { get; set; } = "";
    public Dictionary<int, int> Balances { get; set; } = new();
    public int Available => Balances.Values.Sum();
}

class Txn
{
    public int StudentId { get; set; }
    public int CurrencyId { get; set; }
    public int Amount { get; set; }
    public int BalanceAfter { get; set; }
    public string Reason { get; set; } = "";
    public int Type { get; set; }
    public long CreateTime { get; set; }
    public int DaysAgo { get; set; }
}

class Reason
{
    public int Id { get; set; }
    public string RuleName { get; set; } = "";
    public string BehaviorDesc { get; set; } = "";
    public int DeductionPoints { get; set; }
    public int CurrencyId { get; set; }
    public string Image { get; set; } = "";
}

class InterestGroup
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public int TeacherId { get; set; }
    public List<int> Students { get; set; } = new();
}

class Attendance
{
    public int GroupId { get; set; }
    public string Date { get; set; } = "";
    public int Lesson { get; set; }
    public int StudentId { get; set; }
    public int Status { get; set; }
    public int DaysAgo { get; set; }
}

class Book
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Image { get; set; } = "";
    public List<Content> Contents { get; set; } = new();
}

class Content
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

class ReciteLog
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public long BookId { get; set; }
    public int ContentId { get; set; }
    public double Score { get; set; }
    public long CreateTime { get; set; }
    public int DaysAgo { get; set; }
}

class Release
{
    public string Package { get; set; } = "";
    public string VersionName { get; set; } = "";
    public int VersionCode { get; set; }
    public string File { get; set; } = "";
    public string Notes { get; set; } = "";
}
