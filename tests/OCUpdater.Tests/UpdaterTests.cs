/*
 * Runs the built updater against a local HTTP server. One test checks that the downloaded bytes
 * land in the work folder below XDG_CONFIG_HOME and that the updater exits with 0. Another keeps a
 * process with the Operations Center's name running and checks that no request is made until it is
 * killed. A third runs the AppMain form in this process against a 404 and checks the error text,
 * visibility and untouched old file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OCUpdater.Tests
{
    /// <summary>
    /// One class, so that the process of the Operations Center's name that one test starts is
    /// never seen by another.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// File name inside the work folder; workdirExe and the failure test both build paths from
        /// it.
        /// </summary>
        private const string ExeName = "ELDADEX Operations Center.exe";

        /// <summary>
        /// Answers every request on 127.0.0.1 with the given status and body, and counts them.
        /// </summary>
        private sealed class UpdateServer : IDisposable
        {
            private readonly HttpListener m_listener = new HttpListener();
            /// <summary>
            /// A public field so the serving thread can pass it by ref to Interlocked.Increment
            /// while a test reads it.
            /// </summary>
            public int Requests;
            public readonly string Url;

            public UpdateServer(int status, byte[] body)
            {
                // Port 0 lets the OS pick a free port, which is read and released so HttpListener
                // can bind the same number.
                TcpListener lProbe = new TcpListener(IPAddress.Loopback, 0);
                lProbe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)lProbe.LocalEndpoint).Port;
                lProbe.Stop();
                m_listener.Prefixes.Add(Url + "/");
                m_listener.Start();
                // A background thread, so a blocked GetContext cannot keep the test process alive.
                // Closing the listener makes GetContext throw, which ends the loop through the
                // return.
                new Thread(() =>
                {
                    while (m_listener.IsListening)
                    {
                        HttpListenerContext lContext;
                        try { lContext = m_listener.GetContext(); } catch (Exception) { return; }
                        // Counted before the response is written, so every accepted request is
                        // counted.
                        Interlocked.Increment(ref Requests);
                        lContext.Response.StatusCode = status;
                        lContext.Response.OutputStream.Write(body, 0, body.Length);
                        lContext.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                m_listener.Close();
            }
        }

        private static string newTempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        /// <summary>
        /// Starts the built OCUpdater.exe as its user does, with its work folder below configHome.
        /// </summary>
        private static Process startUpdater(string serverUrl, string configHome)
        {
            // Runs the assembly holding AppMain under mono; the quotes keep a path with spaces as
            // one argument.
            ProcessStartInfo lInfo = new ProcessStartInfo("mono", "\"" + typeof(AppMain).Assembly.Location + "\"");
            lInfo.UseShellExecute = false;
            // Each test passes a fresh temp dir as XDG_CONFIG_HOME, so workdirExe looks for the
            // file below an empty folder.
            lInfo.EnvironmentVariables["OC_SERVER_URL"] = serverUrl;
            lInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            lInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(lInfo);
        }

        private static string workdirExe(string configHome)
        {
            // For example, configHome /tmp/x gives /tmp/x/ELDADEX/ELDADEX Operations
            // Center/ELDADEX Operations Center.exe.
            return Path.Combine(configHome, "ELDADEX", "ELDADEX Operations Center", ExeName);
        }

        [Fact]
        public void UpdateDownloadsTheExecutableAndExits()
        {
            byte[] lBody = { 1, 2, 3, 4 };
            string lConfigHome = newTempDir();
            using (UpdateServer lServer = new UpdateServer(200, lBody))
            using (Process lUpdater = startUpdater(lServer.Url, lConfigHome))
            {
                // The updater must exit by itself within 60 seconds; ExitCode can only be read
                // after that.
                Assert.True(lUpdater.WaitForExit(60000));
                Assert.Equal(0, lUpdater.ExitCode);
                Assert.Equal(lBody, File.ReadAllBytes(workdirExe(lConfigHome)));
            }
        }

        [Fact]
        public void UpdateWaitsWhileTheOperationsCenterRuns()
        {
            string lConfigHome = newTempDir();
            // A copy of /bin/sleep with the Operations Center's name, so a process of that name
            // runs for 60 seconds.
            string lOperationsCenter = Path.Combine(newTempDir(), "ELDADEX Operations Center");
            File.Copy("/bin/sleep", lOperationsCenter);
            // Waits for chmod, so the copy is executable before Process.Start runs it.
            Process.Start("chmod", "+x \"" + lOperationsCenter + "\"").WaitForExit();
            using (Process lRunning = Process.Start(lOperationsCenter, "60"))
            using (UpdateServer lServer = new UpdateServer(200, new byte[] { 5 }))
            using (Process lUpdater = startUpdater(lServer.Url, lConfigHome))
            {
                // After 5 seconds the updater must still be running and must not have contacted
                // the server.
                Thread.Sleep(5000);
                Assert.False(lUpdater.HasExited);
                Assert.Equal(0, lServer.Requests);
                // Once the process is killed, the updater must go on to download the one-byte
                // body.
                lRunning.Kill();
                Assert.True(lUpdater.WaitForExit(60000));
                Assert.Equal(0, lUpdater.ExitCode);
                Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(workdirExe(lConfigHome)));
            }
        }

        [Fact]
        public void FailedUpdateShowsTheErrorAndKeepsTheOldExecutable()
        {
            // Set directly because the form runs in this process; the trailing slash is needed
            // since paths below are joined by plain concatenation.
            AppEnvironment.master_app_workdir = newTempDir() + "/";
            File.WriteAllText(AppEnvironment.master_app_workdir + ExeName, "old");
            using (UpdateServer lServer = new UpdateServer(404, new byte[0]))
            {
                // Changes this test process's environment, so code here that reads OC_SERVER_URL
                // sees the 404 server.
                Environment.SetEnvironmentVariable("OC_SERVER_URL", lServer.Url);
                AppMain lForm = new AppMain();
                // The form gets its own STA thread and message loop, leaving the test thread free
                // to poll.
                Thread lUiThread = new Thread(() => Application.Run(lForm));
                lUiThread.SetApartmentState(ApartmentState.STA);
                lUiThread.Start();
                string lStatus = "";
                // Polls every 100 ms for at most 600 rounds, about 60 seconds. Invoke reads the
                // label on the UI thread and is called only once the form has a handle.
                for (int i = 0; i < 600 && !lStatus.StartsWith("Update failed: "); i++)
                {
                    Thread.Sleep(100);
                    if (lForm.IsHandleCreated)
                        lStatus = (string)lForm.Invoke(new Func<string>(() => lForm.Controls["lblStatus"].Text));
                }
                Assert.StartsWith("Update failed: ", lStatus);
                Assert.True(lForm.Visible);
                Assert.Equal("old", File.ReadAllText(AppEnvironment.master_app_workdir + ExeName));
                // Closing on the UI thread ends Application.Run, so Join returns.
                lForm.Invoke(new Action(lForm.Close));
                lUiThread.Join();
            }
        }
    }
}
