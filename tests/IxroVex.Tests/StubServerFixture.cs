/*
 * Builds the StubServer project found by searching upward from the test output directory, runs it
 * on a loopback port, and polls one endpoint until it answers before the tests run. The xUnit
 * collection below shares that one process across its tests, and Dispose kills it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace IxroVex.Tests
{
    /// <summary>Builds and starts stubs/StubServer on the port that App.config names, and stops it after the tests.</summary>
    public sealed class StubServerFixture : IDisposable
    {
        private readonly Process _server;

        public StubServerFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one parent directory at a time; at the root GetDirectoryName returns null,
            // which throws instead of looping.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "StubServer")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new DirectoryNotFoundException("stubs/StubServer");
            string project = Path.Combine(dir, "stubs", "StubServer");
            string output = Path.Combine(project, "bin", "test");

            using (var build = Start("build \"" + project + "\" -o \"" + output + "\" --nologo -v q"))
            {
                // Output is read to the end before WaitForExit so a full redirected pipe cannot
                // stall the build.
                string log = build.StandardOutput.ReadToEnd();
                build.WaitForExit();
                if (build.ExitCode != 0) throw new InvalidOperationException("stand-in build failed:\n" + log);
            }

            _server = Start("\"" + Path.Combine(output, "StubServer.dll") + "\" --urls http://127.0.0.1:18080");
            // Drains redirected output asynchronously so the server never blocks writing to a full
            // pipe.
            _server.BeginOutputReadLine();
            using (var client = new HttpClient())
            {
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        // Any response, whatever its status code, counts as started; a refused
                        // connection surfaces from .Result as AggregateException.
                        if (client.GetAsync("http://127.0.0.1:18080/api/desk/currencies").Result.Content != null) return;
                    }
                    catch (AggregateException)
                    {
                        // 100 attempts with 300 ms pauses give about 30 seconds before the timeout
                        // below.
                        Thread.Sleep(300);
                    }
                }
            }

            throw new TimeoutException("stand-in server did not start");
        }

        private static Process Start(string args)
        {
            var psi = new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true };
            // The test host's own MSBuild settings must not leak into the nested build.
            foreach (var key in new[] { "MSBuildExtensionsPath", "MSBuildSDKsPath", "MSBUILD_EXE_PATH", "MSBuildLoadMicrosoftTargetsReadOnly" })
                psi.EnvironmentVariables.Remove(key);
            return Process.Start(psi);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process has already exited; ignoring it
            // lets Dispose still release the handle.
            try { _server.Kill(); } catch (InvalidOperationException) { }
            _server.Dispose();
        }
    }

    /// <summary>
    /// Test classes marked Collection("stub") share one fixture instance, so the build and start
    /// happen once for all of them.
    /// </summary>
    [CollectionDefinition("stub")]
    public sealed class StubCollection : ICollectionFixture<StubServerFixture>
    {
    }
}
