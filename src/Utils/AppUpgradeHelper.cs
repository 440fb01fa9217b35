/*
 * Checks the server for a newer build of this app and, if one exists, asks the user whether to
 * upgrade. A missing context, a blank package name, a server error or a missing download link each
 * end the check without any message. A .zip link is downloaded and handed to AppZipSelfUpdater,
 * and the app then shuts down. Any other link is opened through the shell for manual installation.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace IxroVex.Utils;

internal static class AppUpgradeHelper
{
    public static async Task CheckAndPromptAsync(AppContext? ctx)
    {
        if (ctx == null)
            return;

        var pkg = ctx.AppPackageName ?? "";
        if (string.IsNullOrWhiteSpace(pkg))
            return;

        // The server's answer is used only when err is blank, ok is true and downloadUrl is
        // non-blank. ConfigureAwait(true) resumes on the captured context, so the dialogs below
        // run where the caller was, normally the UI thread.
        var (ok, latestName, latestCode, downloadUrl, releaseNotes, sha256, err) =
            await ctx.Php.CheckAppUpdateAsync(ctx.AppBuildNumber, pkg).ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(err))
            return;
        if (!ok || string.IsNullOrWhiteSpace(downloadUrl))
            return;

        var href = ctx.ResolvePublicDownloadUrl(downloadUrl);
        if (string.IsNullOrWhiteSpace(href))
            return;

        var msg = $"发现新版本：{latestName}（build {latestCode}）\r\n当前：{ctx.AppVersionName}（build {ctx.AppBuildNumber}）";
        if (!string.IsNullOrWhiteSpace(releaseNotes))
            msg += "\r\n\r\n更新说明：\r\n" + releaseNotes;

        // The test ignores case but only looks at the very end of the link. So "a/App.ZIP" counts
        // as a zip, while "a/app.zip?v=2" falls through to the browser branch.
        var lower = href.ToLowerInvariant();
        var isZipPackage = lower.EndsWith(".zip", StringComparison.Ordinal);
        if (isZipPackage)
        {
            msg += "\r\n\r\n将下载整包（.zip），关闭本程序后自动覆盖安装目录并重新启动。";
            if (!string.IsNullOrWhiteSpace((sha256 ?? "").Trim()))
                msg += "\r\n（将校验服务器提供的 SHA256。）";
            msg += "\r\n\r\n是否现在下载并安装？";
        }
        else if (lower.EndsWith(".exe", StringComparison.Ordinal))
        {
            msg += "\r\n\r\n请下载后运行安装/升级程序（按向导覆盖安装即可）。";
            msg += "\r\n\r\n是否在浏览器中打开下载地址？";
        }
        else
        {
            msg += "\r\n\r\n请在浏览器中打开下载地址，获取压缩包或安装包后手动覆盖安装目录。";
            msg += "\r\n\r\n是否在浏览器中打开下载地址？";
        }

        if (MessageBox.Show(msg, "软件更新", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            return;

        // Shutdown runs only after the user dismisses the ready message. The wait cursor is
        // cleared in finally on every exit from this block, including a failed download or an
        // exception.
        if (isZipPackage)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var (started, scriptOrErr) = await AppZipSelfUpdater.DownloadAndScheduleInstallAsync(href, sha256)
                    .ConfigureAwait(true);
                if (!started)
                {
                    MessageBox.Show(scriptOrErr ?? "更新失败", "软件更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show("更新包已就绪，确定后本程序将关闭；数秒后自动覆盖文件并重新启动。", "软件更新",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown(0);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(href) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法打开下载地址：" + ex.Message, "更新", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
