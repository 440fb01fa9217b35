/*
 * Updates the running app from a ZIP. The package is downloaded into a fresh temp folder, checked
 * against an expected SHA-256 and extracted. A generated batch script then copies the extracted
 * files over the install directory with robocopy, restarts the executable, and removes the temp
 * folder and itself. DownloadAndScheduleInstallAsync drives these steps, using ResolvePayloadRoot
 * to pick the copy source and the two private helpers for hashing and escaping. It returns once
 * the script is launched, so an ok result means the install was scheduled, not finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace IxroVex.Utils
{
    /// <summary>下载 ZIP，解压后由批处理 robocopy 覆盖安装并重启。</summary>
    internal static class AppZipSelfUpdater
    {
        /// <summary>
        /// 解压目录里若「没有任何文件」且恰好「只有一个子文件夹」，则以该子文件夹为安装源根。
        /// </summary>
        internal static string ResolvePayloadRoot(string extractDir)
        {
            // A blank or missing path is handed back unchanged, leaving the caller's
            // Directory.Exists check to reject it.
            if (string.IsNullOrWhiteSpace(extractDir) || !Directory.Exists(extractDir))
            {
                return extractDir;
            }

            string[] topFiles = Directory.GetFiles(extractDir);
            string[] topDirs = Directory.GetDirectories(extractDir);
            // Example: a ZIP whose only entry is a folder app holding the files yields
            // extract\app, so the files themselves, not the wrapper folder, land in the install
            // directory; a loose readme beside that folder keeps extract as the root.
            if (topFiles.Length == 0 && topDirs.Length == 1)
            {
                return topDirs[0];
            }

            return extractDir;
        }

        /// <summary>
        /// Returns (true, null) once the script has started, or (false, message) otherwise; on
        /// download, hash and exception failures the work folder is deleted first.
        /// </summary>
        internal static async Task<(bool ok, string err)> DownloadAndScheduleInstallAsync(string zipUrl, string sha256ExpectedHex)
        {
            string exePath = Assembly.GetExecutingAssembly().Location;
            // Location can be an empty string, so the main module's file name is tried next; an
            // exception there leaves exePath empty for the check below.
            if (string.IsNullOrWhiteSpace(exePath))
            {
                try
                {
                    exePath = Process.GetCurrentProcess().MainModule?.FileName;
                }
                catch { }
            }

            string installDir = Path.GetDirectoryName(exePath);
            if (string.IsNullOrWhiteSpace(installDir) || string.IsNullOrWhiteSpace(exePath))
            {
                return (false, "无法确定安装目录。");
            }

            // Trailing separators are stripped because robocopy reads a backslash right before a
            // closing quote, as in "%DST%", as escaping that quote.
            installDir = installDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string work = Path.Combine(Path.GetTempPath(), "ClassroomZipUpdate_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string zipPath = Path.Combine(work, "package.zip");
            string extractDir = Path.Combine(work, "extract");
            // The script sits in the temp root, outside work, so the rd of work inside the script
            // does not remove the running script.
            string batchPath = Path.Combine(Path.GetTempPath(), "ClassroomApply_" + Guid.NewGuid().ToString("N") + ".bat");

            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMinutes(30);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("ClassroomDesktop/zip-update");
                    // ConfigureAwait(true) resumes on the caller's context, such as the UI thread.
                    using (HttpResponseMessage resp = await client.GetAsync(zipUrl).ConfigureAwait(true))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            try { Directory.Delete(work, true); } catch { }
                            return (false, "下载失败：" + (int)resp.StatusCode + " " + resp.ReasonPhrase);
                        }

                        // The whole package is held in memory before it is written to disk.
                        byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(true);
                        File.WriteAllBytes(zipPath, bytes);
                    }
                }

                // The expected value is trimmed and lowercased so an uppercase hex string matches
                // the lowercase hex computed below; an empty value aborts before any hashing.
                string expected = (sha256ExpectedHex ?? "").Trim().ToLowerInvariant();
                if (expected.Length == 0)
                {
                    try { Directory.Delete(work, true); } catch { }
                    return (false, "服务器未提供安装包 SHA256 校验值，已取消更新。");
                }

                string actual = ComputeSha256HexLower(zipPath);
                if (!string.Equals(actual, expected, StringComparison.Ordinal))
                {
                    try { Directory.Delete(work, true); } catch { }
                    return (false, "安装包校验失败（SHA256 与服务器不一致），已取消更新。");
                }

                Directory.CreateDirectory(extractDir);
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir);

                string src = ResolvePayloadRoot(extractDir);
                if (string.IsNullOrWhiteSpace(src) || !Directory.Exists(src))
                {
                    return (false, "压缩包内没有可安装的文件。");
                }

                src = src.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string logPath = Path.Combine(work, "update.log");
                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                // Code page 65001 makes cmd read the UTF-8 paths in the set lines correctly.
                sb.AppendLine("chcp 65001 >nul");
                sb.AppendLine("setlocal");
                // Copying starts only after this fixed pause; an install file still held open by a
                // process at that point can make robocopy fail.
                sb.AppendLine("timeout /t 3 /nobreak >nul");
                sb.AppendLine("set \"WORK=" + EscapeForSet(work) + "\"");
                sb.AppendLine("set \"SRC=" + EscapeForSet(src) + "\"");
                sb.AppendLine("set \"DST=" + EscapeForSet(installDir) + "\"");
                sb.AppendLine("set \"EXE=" + EscapeForSet(exePath) + "\"");
                sb.AppendLine("set \"LOG=" + EscapeForSet(logPath) + "\"");
                sb.AppendLine("echo [%date% %time%] robocopy begin>> \"%LOG%\" 2>&1");
                // /E copies all subfolders, /IS and /IT also overwrite files that look identical
                // or differ only in attributes, and the remaining switches trim the output that is
                // appended to the log.
                sb.AppendLine("robocopy \"%SRC%\" \"%DST%\" /E /IS /IT /NJH /NJS /NFL /NDL /NP>> \"%LOG%\" 2>&1");
                sb.AppendLine("set RC=%ERRORLEVEL%");
                sb.AppendLine("echo robocopy RC=%RC%>> \"%LOG%\" 2>&1");
                // Robocopy exit codes of 8 or more mean failure; the script then stops without
                // restarting the app, and since work is not removed, update.log remains.
                sb.AppendLine("if %RC% GEQ 8 exit /b 1");
                // The empty quoted string is the window title; without it, start would treat the
                // quoted executable path as the title.
                sb.AppendLine("start \"\" /D \"%DST%\" \"%EXE%\"");
                sb.AppendLine("timeout /t 2 /nobreak >nul");
                sb.AppendLine("if exist \"%WORK%\" rd /s /q \"%WORK%\"");
                // %~f0 expands to the script's own full path, so the batch file deletes itself
                // last.
                sb.AppendLine("del \"%~f0\"");
                sb.AppendLine("endlocal");

                // UTF-8 without a BOM: cmd would read BOM bytes as part of "@echo off" and fail
                // that first line.
                File.WriteAllText(batchPath, sb.ToString(), new UTF8Encoding(false));

                var psi = new ProcessStartInfo
                {
                    FileName = batchPath,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath(),
                };
                // Nothing waits for the hidden script, so the returned result says nothing about
                // how the copy turns out.
                Process.Start(psi);
                return (true, null);
            }
            catch (Exception ex)
            {
                try { Directory.Delete(work, true); } catch { }
                try { if (File.Exists(batchPath)) { File.Delete(batchPath); } } catch { }
                return (false, ex.Message);
            }
        }

        private static string EscapeForSet(string path)
        {
            if (path == null) return "";
            // In a batch file %% is read as one literal %, so C:\50%\app written as C:\50%%\app is
            // not taken as a variable reference.
            return path.Replace("%", "%%");
        }

        private static string ComputeSha256HexLower(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // Each byte becomes two lowercase hex digits, for example 0x0A gives 0a, so a
                    // SHA-256 hash yields 64 characters.
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }
    }
}
