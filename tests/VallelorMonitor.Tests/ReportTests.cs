/*
 * Drives DWServer status collection against the stub DW server, and runs the console and service
 * programs against the stub monitoring server. The DW script reads its site data from the JSON
 * file StandIns copied. ChangeSite edits that file to switch the server's answers, and each test
 * restores the field in finally. Counting lines in the reports file before and after a run shows
 * whether a report reached the monitoring server.
 */
using System;
using System.IO;
using CyvaRex.DB;
using Newtonsoft.Json.Linq;
using QuataNo;
using Xunit;

namespace VallelorMonitor.Tests
{
    [Collection("StandIns")]
    public class ReportTests
    {
        private readonly StandIns standIns;

        public ReportTests(StandIns standIns)
        {
            this.standIns = standIns;
            // Reloads the settings so each test starts from the table StandIns prepared.
            DataAccess.InitSetting("VallelorMonitor.db", DBType.SQLLite, "");
        }

        private void ChangeSite(string field, JToken val)
        {
            // Reads, edits and rewrites the whole file. The tests expect the change to apply to
            // the next request without restarting the script.
            JObject site = JObject.Parse(File.ReadAllText(standIns.DWSiteFile));
            site[field] = val;
            File.WriteAllText(standIns.DWSiteFile, site.ToString());
        }

        [Fact]
        public void StatusJsonCountsDevicesPerServerAndStoresTheSiteName()
        {
            JObject status = JObject.Parse(new DWServer().GetDWStatusJson(new MyStatusCls()));

            Assert.Equal("Harbour Office", (string)status["SiteName"]);
            // Status collection is expected to write the site name it received into the DW
            // SITE_NAME row, replacing the Stored Site value StandIns set.
            Assert.Equal("Harbour Office", DataAccess.GetSetting("DW", "SITE_NAME", 0));
            JArray servers = (JArray)status["DWServerStatus"];
            Assert.Equal(2, servers.Count);
            Assert.Equal("Server A", (string)servers[0]["ServerName"]);
            Assert.Equal("Online", (string)servers[0]["Status"]);
            Assert.Equal("5.1.0.101", (string)servers[0]["Version"]);
            // DeviceStatus joins per-state counts as state:count pairs separated by commas. The
            // second server's single device has no known state.
            Assert.Equal("Online:2,Offline:1", (string)servers[0]["DeviceStatus"]);
            Assert.Equal("unknown:1", (string)servers[1]["DeviceStatus"]);
            Assert.Empty((JArray)status["ExceptionLog"]);
        }

        [Fact]
        public void VersionProbeFallsBackToV1()
        {
            // Offering only v1 forces the version probe to fall back, and the device counts must
            // still match the default run.
            ChangeSite("versions", new JArray("v1"));
            try
            {
                MyStatusCls status = new DWServer().GetDWStatus(new MyStatusCls());

                Assert.Equal(2, status.DWServerStatus.Count);
                Assert.Equal("Online:2,Offline:1", status.DWServerStatus[0].DeviceStatus);
            }
            finally
            {
                ChangeSite("versions", new JArray("v3", "v2", "v1"));
            }
        }

        [Fact]
        public void RefusedLoginGivesTheTokenRowAndTheStoredSiteName()
        {
            // With a wrong password, login is refused. A single row carrying the server address
            // and the token error replaces the per-server rows, and the site name comes from the
            // stored setting.
            ChangeSite("password", "another password");
            try
            {
                MyStatusCls status = new DWServer().GetDWStatus(new MyStatusCls());

                ServerStatus row = Assert.Single(status.DWServerStatus);
                Assert.Equal("127.0.0.1", row.ServerName);
                Assert.Equal("Can not get token!", row.Status);
                Assert.Equal("Stored Site", status.SiteName);
            }
            finally
            {
                ChangeSite("password", "admin123");
            }
        }

        [Fact]
        public void ConsoleProgramPrintsTheReportAndTheMonitorsStatus()
        {
            // The program runs as a separate mono process in a copied folder, so its statics and
            // log files stay apart from the test process.
            string folder = StandIns.CopyBin();
            int reports = standIns.ReportCount();

            using (var p = StandIns.Start("mono", Path.Combine(folder, "TestConsoleApp.exe"), folder))
            {
                // Closing standard input makes any console read in the program end instead of
                // waiting.
                p.StandardInput.Close();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                Assert.Contains("Json:{\"SiteName\":\"Harbour Office\"", output);
                Assert.Contains("received Harbour Office with 2 servers", output);
            }
            Assert.Equal(reports + 1, standIns.ReportCount());
            Assert.True(File.Exists(Path.Combine(folder, "Log", "Log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ServiceReportsUnderTheServiceHostAndStopsOnTerm()
        {
            string folder = StandIns.CopyBin();
            string lockFile = Path.Combine(folder, "service.lock");
            string log = Path.Combine(folder, "Log", "Log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            int reports = standIns.ReportCount();

            // mono-service detaches, so waiting here only covers the host's start. The service's
            // process id is later read from the lock file.
            StandIns.Start("mono-service", "-l:" + lockFile + " -d:" + folder + " VallelorMonitorService.exe", folder).WaitForExit();
            try
            {
                // Allows up to 120 seconds for the first report to arrive.
                Assert.True(StandIns.WaitFor(() => standIns.ReportCount() > reports, 120), "no report reached the monitoring server");
                // The test expects TERM to make the host call OnStop, which logs the stop message
                // checked next.
                StandIns.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim(), folder).WaitForExit();
                Assert.True(StandIns.WaitFor(() => File.ReadAllText(log).Contains("Main thread stopped!"), 30), "OnStop was not called");
                Assert.Contains("Main thread started!", File.ReadAllText(log));
            }
            finally
            {
                // Ends the service when a step above failed before it stopped.
                if (File.Exists(lockFile))
                    StandIns.Start("kill", "-KILL " + File.ReadAllText(lockFile).Trim(), folder).WaitForExit();
                Directory.Delete(folder, true);
            }
        }
    }
}
