/*
 * Runs the app as a single instance per session. A named mutex, held for the whole process
 * lifetime, turns away a second launch. The update check then runs on the dispatcher, and the
 * login window opens after it whether or not the check succeeds.
 */
using System;
using System.Threading;
using System.Windows;
using IxroVex.Utils;
using IxroVex.Views;

namespace IxroVex
{
    /// <summary>启动：先检查更新，再进登录界面。</summary>
    public partial class App : Application
    {
        /// <summary>阻止同一台机子开多个教师端进程。</summary>
        private static Mutex _singleInstanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Keeps the process alive while no window is open, so closing a window during the
            // update check cannot end the app before the login window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool createdNew;
            const string mutexName = @"Local\com.obtero.classroom.SingleInstance";
            _singleInstanceMutex = new Mutex(initiallyOwned: true, name: mutexName, out createdNew);
            // Another process in this session already holds the name, so this one exits without
            // showing a window.
            if (!createdNew)
            {
                Shutdown();
                return;
            }

            base.OnStartup(e);
            AppContext ctx = new AppContext();
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the window creation
                    // below requires.
                    await AppUpgradeHelper.CheckAndPromptAsync(ctx).ConfigureAwait(true);
                }
                catch
                {
                    // 更新检查失败时继续进入应用
                }

                LoginWindow w = new LoginWindow(ctx);
                MainWindow = w;
                // From here on, closing the main window ends the app, so later window switches
                // must reassign MainWindow before closing the old one.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                w.Show();
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // A turned-away instance never owned the mutex, so ReleaseMutex throws
                // ApplicationException there, and that exception is swallowed.
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // OnStartup 内未持有即 Shutdown 的场景
            }
            finally
            {
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
            }

            base.OnExit(e);
        }
    }
}
