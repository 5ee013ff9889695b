using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
namespace CyvaRex.Log
{
    /// <summary>
    /// LogSrv for Write Log File
    /// </summary>
    public static class LogSrv
    {
        public struct Log 
        {
            public int ThreadID;
            public string From;
            public string Message;
            public DateTime LogDateTime;
            public int FileID;
        
        }
        /// <summary>
        /// This queue is shared between callers and the writer thread; every Enqueue and Dequeue
        /// holds the Monitor on this object.
        /// </summary>
        private static Queue<Log> logs = new Queue<Log> { };
        /// <summary>
        /// Log files go in a "Log" folder beside the executing assembly, which Start creates; any
        /// exception in WriteLogProc is swallowed.
        /// </summary>
        private static string LogPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Log";
        /// <summary>
        /// The single writer thread is created once, and a Thread object can only be started once,
        /// so Start can succeed only once per process.
        /// </summary>
        private static Thread WriteLogThread = new Thread(new ThreadStart(WriteLogProc));

        /// <summary>
        /// write log file without fileid
        /// </summary>
        /// <param name="LogText">text</param>
        /// <returns>indicate if suc</returns>
        public static int WriteLog(string LogText)
        {
            // FileID 0 selects the default file, whose name has no ID segment.
            return WriteLog(LogText, 0);
        }

        /// <summary>
        /// write log file, use fileid to seperate log file
        /// </summary>
        /// <param name="LogText">log text</param>
        /// <param name="FileID">fileid</param>
        /// <returns>indicate suc or not</returns>
        public static int WriteLog(string LogText, int FileID)
        {
            // Returns 0 once the entry is queued and -1 if anything throws; the caller never gets
            // an exception.
            try
            {
                Log log = new Log();
                // The caller's thread and the time are captured now, because the file is written
                // later on the writer thread.
                log.ThreadID = Thread.CurrentThread.ManagedThreadId;
                log.Message = LogText;
                log.LogDateTime = DateTime.Now;
                log.FileID = FileID;
                // The lock is held only around the queue call, so callers are blocked as briefly
                // as possible.
                Monitor.Enter(logs);
                logs.Enqueue(log);
                Monitor.Exit(logs);
                return 0;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// The background loop writes every queued entry in each pass and then sleeps 500 ms.
        /// </summary>
        private static void WriteLogProc()
        {
            while(true)
            {
                string logfilename = "";
            try
            {
                while (logs.Count > 0)
                {
                    Log log;
                    Monitor.Enter(logs);
                    log = logs.Dequeue();
                    Monitor.Exit(logs);
                    // The date in the name comes from the write time, not from LogDateTime. FileID
                    // 3 gives Log_3_yyyy-MM-dd.txt and FileID 0 gives Log_yyyy-MM-dd.txt, so an
                    // entry queued before midnight but written after it lands in the next day's
                    // file.
                    logfilename = LogPath + "\\Log_" + (log.FileID == 0 ? "" : log.FileID.ToString() + "_") + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                    FileInfo file = new FileInfo(logfilename);
                    // The first entry of the day writes a header with the creation time and thread
                    // before the entry block.
                    if (!file.Exists)
                    {
                        // Create a file to write to.   
                        using (StreamWriter sw = File.CreateText(logfilename))
                        {
                            sw.WriteLine("");
                            sw.WriteLine("This Log was Created by LogSrv Service.");
                            sw.WriteLine("{0} {1}", "Created date:" + DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                            sw.WriteLine("Thread ID:" + log.ThreadID.ToString());
                            sw.WriteLine("-------------------------------------------------------------------");
                            sw.WriteLine("{0}", log.LogDateTime.ToString("yyyy/MM/dd HH:mm:ss.ffff"));
                            sw.WriteLine(log.Message);
                            sw.WriteLine("-------------------------------------------------------------------");
                        }
                    }
                    else
                    {
                        // Later entries are appended with the same block, without the header.
                        using (StreamWriter sw = File.AppendText(logfilename))
                        {
                            sw.WriteLine("");
                            sw.WriteLine("Thread ID:" + log.ThreadID.ToString());
                            sw.WriteLine("-------------------------------------------------------------------");
                            sw.WriteLine("{0}", log.LogDateTime.ToString("yyyy/MM/dd HH:mm:ss.ffff"));
                            sw.WriteLine(log.Message);
                            sw.WriteLine("-------------------------------------------------------------------");
                        }
                    }

                }
            }
            catch
            {
            }
            
                // The sleep runs after every pass, including empty ones and ones whose exception
                // was caught.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Start Write Log Thread
        /// </summary>
        public static void Start()
        {
            // This entry is queued before the thread starts, so it is the first one written.
            WriteLog("Infomation：Write Log Thread has Started!");
            Directory.CreateDirectory(LogPath);
            WriteLogThread.Start();
        }

        /// <summary>
        /// Stop Write Log Thread
        /// </summary>
        public static void Stop()
        {
            // This message is queued too, so the wait below also covers it.
            WriteLog("Infomation：Write Log Thread now planning to stop！");
            while (true)
            {
                // A count of zero means the last entry has been dequeued, but it may still be
                // being written; the extra 500 ms gives that write time before the abort.
                if (logs.Count == 0)
                {
                    Thread.Sleep(500);
                    break;
                }
                //to ensure the log queue empty when close thread
                Thread.Sleep(200); 
            }
            // Abort is the only thing that ends the endless loop in WriteLogProc.
            WriteLogThread.Abort();
        }
    }
}
