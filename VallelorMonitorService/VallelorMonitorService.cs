/*
 * Windows service wrapper: on start it opens logging, points the data layer at a local SQLite file
 * and starts the monitor from MonitorService.Instance. On stop it halts the monitor before closing
 * logging. Failures in either step are logged, not rethrown.
 */
using System;
using System.ServiceProcess;
using System.Timers;

using CyvaRex;
using CyvaRex.DB;
using CyvaRex.Log;
using QuataNo;

namespace VallelorMonitorService
{
    public class VallelorMonitorService : ServiceBase
    {
        private MonitorService ms;
        private System.ComponentModel.IContainer components = null;

        public VallelorMonitorService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            LogSrv.Start();
            LogSrv.WriteLog("Main thread started!");

            try
            {
                // Runs before the monitor is fetched and started.
                DataAccess.InitSetting("VallelorMonitor.db", DBType.SQLLite, "");
                ms = MonitorService.Instance;
                ms.Start();
            }
            catch (Exception e)
            {
                LogSrv.WriteLog(e.ToString());
            }
        }

        protected override void OnStop()
        {
            LogSrv.WriteLog("Main thread stopped!");
            try
            {
                // If OnStart failed before assigning ms, it is null here; that exception is caught
                // and logged.
                ms.Stop();
            }         
            catch (Exception e)
            {
                LogSrv.WriteLog(e.ToString());
            }
            // Stopped last so the logs written above still go out.
            LogSrv.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "VallelorMonitorService";
        }
    }
}
