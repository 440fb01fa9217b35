/*
 * Holds the settings read once from app.config and the current login, and owns the two API clients
 * built from them. Views share one instance to pass the signed-in user and token between windows.
 * Base URLs are trimmed of trailing slashes so that paths can be appended with a leading one.
 */
using System;
using System.Configuration;
using IxroVex.Api;
using IxroVex.Models;

namespace IxroVex
{
    /// <summary>应用全局状态：API 地址 + token + 当前用户。</summary>
    public sealed class AppContext
    {
        public string PhpApiBaseUrl { get; }
        public string JavaApiBaseUrl { get; }
        public string MediaBaseUrl { get; }
        public string AppPackageName { get; }
        /// <summary>app.config 中的 AppBuildNumber.</summary>
        public int AppBuildNumber { get; }
        public string AppVersionName { get; }
        public TeacherUser CurrentUser { get; private set; }
        public string Token { get; private set; }

        public AppContext()
        {
            PhpApiBaseUrl = (ConfigurationManager.AppSettings["PhpApiBaseUrl"] ?? "").Trim().TrimEnd('/');
            JavaApiBaseUrl = (ConfigurationManager.AppSettings["JavaApiBaseUrl"] ?? "").Trim().TrimEnd('/');
            MediaBaseUrl = (ConfigurationManager.AppSettings["MediaBaseUrl"] ?? "").Trim().TrimEnd('/');
            AppPackageName = (ConfigurationManager.AppSettings["AppPackageName"] ?? "").Trim();
            AppVersionName = (ConfigurationManager.AppSettings["AppVersionName"] ?? "").Trim();
            int bn;
            // A missing, non-numeric or negative AppBuildNumber becomes 0.
            if (!int.TryParse(ConfigurationManager.AppSettings["AppBuildNumber"], out bn) || bn < 0)
            {
                bn = 0;
            }
            AppBuildNumber = bn;
            // The client gets a delegate rather than the token value, so it can read whatever
            // Token holds at call time, including after later SetLogin or ClearLogin calls.
            Php = new PhpApiClient(PhpApiBaseUrl, () => Token);
            Java = new JavaApiClient(JavaApiBaseUrl);
        }

        public void SetLogin(TeacherUser user, string token)
        {
            // A null user throws before anything is assigned, leaving the prior login unchanged; a
            // null token is stored as an empty string.
            CurrentUser = user ?? throw new ArgumentNullException(nameof(user));
            Token = token ?? "";
        }

        public void ClearLogin()
        {
            CurrentUser = null;
            // Token becomes empty rather than null; it is null only before the first SetLogin.
            Token = "";
        }

        /// <summary>PHP 返回的 app 相对路径，转为可下载的 URL。</summary>
        public string ResolvePublicDownloadUrl(string apkPathOrUrl)
        {
            if (string.IsNullOrWhiteSpace(apkPathOrUrl))
            {
                return "";
            }

            string u = apkPathOrUrl.Trim();
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Absolute http or https URLs pass through unchanged, apart from trimming.
                return u;
            }

            string m = MediaBaseUrl;
            if (string.IsNullOrWhiteSpace(m))
            {
                // With no media base, a path such as a.apk comes back root-relative as /a.apk.
                return u.StartsWith("/") ? u : "/" + u;
            }

            if (!u.StartsWith("/"))
            {
                u = "/" + u;
            }

            // Otherwise exactly one slash joins base and path; for example, a base ending in
            // /media and the path apk/a.apk give .../media/apk/a.apk.
            return m.TrimEnd('/') + u;
        }

        public PhpApiClient Php { get; }
        public JavaApiClient Java { get; }
    }
}
