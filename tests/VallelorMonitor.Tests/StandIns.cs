/*
 * Shared fixture for the collection. It starts the DW and monitoring scripts with python3 on free
 * loopback ports, writes those ports and a known site name into the Setting table of the test
 * folder's settings file, then loads the DataAccess settings. Other programs are started through
 * Start with all streams redirected, and WaitFor polls a condition every 200 ms up to a deadline.
 * Dispose kills both scripts and deletes the two temp files.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyvaRex.DB;
using Xunit;

// DataAccess, LogSrv and MonitorService keep their state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VallelorMonitor.Tests
{
    /// <summary>
    /// Starts the DW server and monitoring server stand-ins from stubs/ on free ports, and points
    /// the settings file in the test folder at them before anything loads the settings cache.
    /// </summary>
    public class StandIns : IDisposable
    {
        public static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Five levels up from the output folder reaches the stubs folder kept beside the tests.
        /// </summary>
        public static readonly string StubsFolder = Path.GetFullPath(Path.Combine(BinFolder, "..", "..", "..", "..", "..", "stubs"));
        /// <summary>
        /// Each temp file is created empty. The site JSON is copied over this one, while the
        /// reports file stays empty until the monitoring script writes to it.
        /// </summary>
        public readonly string DWSiteFile = Path.GetTempFileName();
        public readonly string ReportsFile = Path.GetTempFileName();
        private readonly Process dw, monitor;

        public StandIns()
        {
            File.Copy(Path.Combine(StubsFolder, "dw_site.json"), DWSiteFile, true);
            int dwPort = FreePort(), monitorPort = FreePort();
            dw = StartStub("dw_server.py", "--port " + dwPort + " --data " + DWSiteFile, dwPort);
            monitor = StartStub("monitor_server.py", "--port " + monitorPort + " --out " + ReportsFile, monitorPort);
            // The rows are written before InitSetting, so the loaded settings carry the new ports.
            SetSetting("DW", "SERVER_PORT", dwPort.ToString());
            SetSetting("VALLELOR", "MONITOR_SERVER_URL", "http://127.0.0.1:" + monitorPort + "/reportstatus");
            SetSetting("DW", "SITE_NAME", "Stored Site");
            DataAccess.InitSetting("VallelorMonitor.db", DBType.SQLLite, "");
        }

        public int ReportCount()
        {
            // The file holds one line per report received, so the difference between two calls
            // counts the reports in between.
            return File.ReadAllLines(ReportsFile).Length;
        }

        /// <summary>
        /// Writes a row of the settings file in the test folder, which the programs' copies take.
        /// </summary>
        public static void SetSetting(string key, string code, string val)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Path.Combine(BinFolder, "VallelorMonitor.db") + ";Version=3;"))
            {
                conn.Open();
                // Update only: a row missing from the table stays absent.
                SQLiteCommand cmd = new SQLiteCommand("update Setting set Val=@val where Key=@key and Code=@code", conn);
                cmd.Parameters.AddWithValue("@val", val);
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@code", code);
                cmd.ExecuteNonQuery();
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped right away so the
            // script can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process StartStub(string script, string args, int port)
        {
            Process p = Start("python3", "\"" + Path.Combine(StubsFolder, script) + "\" " + args, BinFolder);
            // Reading asynchronously drains the script's output, so a full pipe cannot stall it.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The script counts as ready once a TCP connect succeeds. A refused connect throws
            // SocketException, and polling continues for up to 30 seconds.
            Assert.True(WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }, 30), script + " did not start");
            return p;
        }

        public static Process Start(string file, string args, string folder)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all asks Mono to map path case and separators for the started program.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (done()) return true;
            }
            // A last check after the deadline counts a condition met during the final sleep.
            return done();
        }

        /// <summary>
        /// A copy of the test folder, with its settings file, for a program run as its own process.
        /// </summary>
        public static string CopyBin()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vallelor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Only top-level files are copied, so subfolders such as Log are left behind.
            foreach (string f in Directory.GetFiles(BinFolder))
                File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
            return folder;
        }

        public void Dispose()
        {
            dw.Kill();
            monitor.Kill();
            File.Delete(DWSiteFile);
            File.Delete(ReportsFile);
        }
    }

    /// <summary>
    /// Tests marked Collection("StandIns") share one StandIns instance, created before the first of
    /// them and disposed after the last.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
