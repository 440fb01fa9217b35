/*
 * Checks the smaller rules the jobs rest on: JavaApiClient's static JSON readers, AppContext's
 * settings parsing and URL joining, the updater's payload-root detection, and how both clients
 * return errors instead of throwing. Tests that need other appSettings run AppContext in a
 * separate AppDomain through DescribeContextWith, because each domain reads its own configuration
 * file. The probe crosses back as a MarshalByRefObject proxy and returns only strings. Temporary
 * files and folders get unique GUID names and are removed in finally blocks.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxroVex.Api;
using IxroVex.Models;
using IxroVex.Utils;
using Xunit;

namespace IxroVex.Tests
{
    /// <summary>The rules that the jobs rest on: readers, settings, URL rules and error paths.</summary>
    [Collection("stub")]
    public sealed class RuleTests
    {
        /// <summary>Runs in an AppDomain of its own, whose config file holds other settings.</summary>
        public sealed class ContextProbe : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the child domain, so new AppContext reads that domain's config file. The
            /// result is returned as strings because an array of strings crosses the domain
            /// boundary by value.
            /// </summary>
            public string[] Describe(string relativeUrl)
            {
                var ctx = new AppContext();
                return new[] { ctx.AppBuildNumber.ToString(), ctx.PhpApiBaseUrl, ctx.ResolvePublicDownloadUrl(relativeUrl) };
            }
        }

        /// <summary>AppContext's build number, PHP base URL and resolved <paramref name="relativeUrl"/> under these settings.</summary>
        private static string[] DescribeContextWith(string buildNumber, string phpBase, string mediaBase, string relativeUrl)
        {
            // The "N" GUID format gives 32 hex digits with no dashes. This makes each config file
            // name unique, so concurrent runs do not share a file.
            string config = Path.Combine(Path.GetTempPath(), "IxroVexConfig_" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, "<configuration><appSettings>"
                + "<add key=\"AppBuildNumber\" value=\"" + buildNumber + "\" />"
                + "<add key=\"PhpApiBaseUrl\" value=\"" + phpBase + "\" />"
                + "<add key=\"MediaBaseUrl\" value=\"" + mediaBase + "\" />"
                + "</appSettings></configuration>");
            // ApplicationBase points at the test output folder so the child domain can load this
            // assembly. ConfigurationFile swaps in the temporary settings.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            var domain = AppDomain.CreateDomain("settings", null, setup);
            try
            {
                // CreateInstanceAndUnwrap returns a proxy, so the Describe call executes in the
                // child domain.
                var probe = (ContextProbe)domain.CreateInstanceAndUnwrap(typeof(ContextProbe).Assembly.FullName, typeof(ContextProbe).FullName);
                return probe.Describe(relativeUrl);
            }
            finally
            {
                // The unload and the delete sit in finally, so the domain and the file are both
                // removed even when the probe throws.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        [Fact]
        public void SummaryReaders_TakeBooksWithIdsAndExactBalanceKeys()
        {
            // The escaped quotes in the name must come back unescaped, and the book with bookid 0
            // is dropped. A summary with no books array yields an empty sequence.
            string raw = "{\"code\":200,\"data\":{\"books\":[{\"bookid\":3,\"name\":\"诗\\\"经\\\"\",\"image\":\"/c/3.png\"},{\"bookid\":0,\"name\":\"无效\"}],"
                + "\"balance_zhenzhi\":7,\"balance\":12,\"balance_xinda\":-2}}";
            var books = JavaApiClient.ExtractBooksFromSummaryRaw(raw).ToList();
            Assert.Equal(new[] { (3L, "诗\"经\"", "/c/3.png") }, books);
            Assert.Empty(JavaApiClient.ExtractBooksFromSummaryRaw("{\"data\":{\"balance\":1}}"));

            var coin = JavaApiClient.ExtractCoinFromSummaryRaw(raw);
            // The coin tuple takes "balance" as available (12), then currency-specific keys such
            // as balance_zhenzhi (7) and balance_xinda (-2). Missing keys read 0, and blank input
            // gives all zeros instead of throwing.
            Assert.Equal((12L, 7L, -2L, 0L, 0L, 0L), coin);
            Assert.Equal((0L, 0L, 0L, 0L, 0L, 0L), JavaApiClient.ExtractCoinFromSummaryRaw(" "));
        }

        [Fact]
        public async Task JavaClient_ReportsMissingBaseUnknownStudentAndNonJsonReply()
        {
            // A blank base URL is reported as a configuration error.
            var none = await new JavaApiClient(" ").GetCoinRecordSummaryAsync(101);
            Assert.Equal("JavaApiBaseUrl 未配置", none.Error);

            var ctx = new AppContext();
            var unknown = await ctx.Java.GetCoinRecordSummaryAsync(999);
            Assert.Equal("学生不存在", unknown.Error);
            Assert.Null(unknown.Rows);
            Assert.Equal("学生不存在", (await ctx.Java.GetStudentSummaryAsync(999)).Error);

            // Pointing the Java client at the media base returns a non-JSON reply, which becomes
            // an error with the failure prefix.
            var notJson = await new JavaApiClient(ctx.MediaBaseUrl).GetCoinRecordSummaryAsync(101);
            Assert.StartsWith("获取积分记录失败", notJson.Error);
        }

        [Fact]
        public void AppContext_TrimsSettingsAndFallsBackOnBadBuildNumber()
        {
            var ctx = new AppContext();
            Assert.Equal("http://127.0.0.1:18080/api", ctx.PhpApiBaseUrl);
            Assert.Equal("http://127.0.0.1:18080/media", ctx.MediaBaseUrl);
            Assert.Equal(100, ctx.AppBuildNumber);
            // A build number of -3 or "abc" becomes 0. A base of " / " trims to empty. An empty
            // media base joins a relative path as just "/app/x.zip".
            Assert.Equal(new[] { "0", "", "/app/x.zip" }, DescribeContextWith("-3", " / ", "", "app/x.zip"));
            Assert.Equal("0", DescribeContextWith("abc", "", "", "")[0]);

            // SetLogin throws on a null user but stores a null token as an empty string.
            // ClearLogin resets the user to null.
            Assert.Throws<ArgumentNullException>(() => ctx.SetLogin(null, "t"));
            ctx.SetLogin(new TeacherUser(), null);
            Assert.Equal("", ctx.Token);
            ctx.ClearLogin();
            Assert.Null(ctx.CurrentUser);
        }

        [Fact]
        public void ResolvePublicDownloadUrl_KeepsAbsoluteAndJoinsRelativeToMedia()
        {
            var ctx = new AppContext();
            // Blank input gives an empty string. An absolute URL is trimmed and kept even with an
            // upper-case scheme. A relative path gets exactly one slash after the media base,
            // whether or not it starts with one.
            Assert.Equal("", ctx.ResolvePublicDownloadUrl("  "));
            Assert.Equal("HTTPS://cdn/x.zip", ctx.ResolvePublicDownloadUrl(" HTTPS://cdn/x.zip "));
            Assert.Equal("http://127.0.0.1:18080/media/app/x.zip", ctx.ResolvePublicDownloadUrl("app/x.zip"));
            Assert.Equal("http://127.0.0.1:18080/media/app/x.zip", ctx.ResolvePublicDownloadUrl("/app/x.zip"));
        }

        [Fact]
        public void ResolvePayloadRoot_UnwrapsOnlyALoneTopFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "IxroVexPayload_" + Guid.NewGuid().ToString("N"));
            try
            {
                // A lone top folder with no sibling entries is unwrapped. A sibling file or a
                // second folder makes the root itself the payload, and once the folder is deleted
                // the path comes back unchanged.
                string inner = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
                File.WriteAllText(Path.Combine(inner, "IxroVex.exe"), "");
                Assert.Equal(inner, AppZipSelfUpdater.ResolvePayloadRoot(root));

                File.WriteAllText(Path.Combine(root, "readme.txt"), "");
                Assert.Equal(root, AppZipSelfUpdater.ResolvePayloadRoot(root));

                Directory.CreateDirectory(Path.Combine(root, "second"));
                File.Delete(Path.Combine(root, "readme.txt"));
                Assert.Equal(root, AppZipSelfUpdater.ResolvePayloadRoot(root));
            }
            finally
            {
                Directory.Delete(root, true);
            }

            Assert.Equal(root, AppZipSelfUpdater.ResolvePayloadRoot(root));
        }

        [Fact]
        public async Task PhpClient_ReturnsErrorsInsteadOfThrowing()
        {
            // An empty base URL gives a null result and the configuration error, not an exception.
            var (classes, noBase) = await new PhpApiClient("", () => "t").GetMyClassesAsync();
            Assert.Null(classes);
            Assert.Equal("PhpApiBaseUrl 未配置", noBase);

            var ctx = new AppContext();
            // Without a login the server answers with the expired-login text. The media base gives
            // the non-JSON error, and a base where no connection succeeds gives the network-error
            // prefix. GetAuthenticatedBytesAsync returns null for both a missing file and a failed
            // connection.
            Assert.Equal("登录已失效，请重新登录", (await ctx.Php.GetMyClassesAsync()).Error);
            Assert.Equal("服务器响应不是合法 JSON", (await new PhpApiClient(ctx.MediaBaseUrl, () => "").GetMyClassesAsync()).Error);
            Assert.StartsWith("网络错误", (await new PhpApiClient("http://127.0.0.1:1", () => "").GetMyClassesAsync()).Error);
            Assert.Null(await ctx.Php.GetAuthenticatedBytesAsync(ctx.MediaBaseUrl + "/nothing.png"));
            Assert.Null(await ctx.Php.GetAuthenticatedBytesAsync("http://127.0.0.1:1/x.png"));
        }
    }
}
