/*
 * Checks that LogSrv creates a Log folder beside the test binaries when it starts. Entries without
 * a file number go to the day's file, and entries numbered 7 go to a separate numbered file. A
 * burst of entries must be flushed within five seconds of Stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using CyvaRex.Log;
using Xunit;

namespace VallelorMonitor.Tests
{
    public class LogSrvTests
    {
        [Fact]
        public void StartMakesTheFolderAndStopWritesTheDaysAndTheFileIDsFiles()
        {
            string folder = Path.Combine(StandIns.BinFolder, "Log");
            // Deleting the folder first proves that Start creates it.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);

            LogSrv.Start();
            LogSrv.WriteLog("an entry for the day's file");
            LogSrv.WriteLog("an entry for file 7", 7);
            for (int i = 1; i <= 20; i++) LogSrv.WriteLog("entry " + i + " of a burst");
            Stopwatch stopping = Stopwatch.StartNew();
            LogSrv.Stop();
            // The 20 queued entries must not hold Stop back past five seconds.
            Assert.True(stopping.Elapsed < TimeSpan.FromSeconds(5), "Stop took " + stopping.Elapsed);

            string day = DateTime.Now.ToString("yyyy-MM-dd");
            string text = File.ReadAllText(Path.Combine(folder, "Log_" + day + ".txt"));
            Assert.Contains("an entry for the day's file", text);
            Assert.Contains("entry 20 of a burst", text);
            Assert.Contains("Write Log Thread now planning to stop", text);
            Assert.DoesNotContain("file 7", text);
            Assert.Contains("an entry for file 7", File.ReadAllText(Path.Combine(folder, "Log_7_" + day + ".txt")));
        }
    }
}
