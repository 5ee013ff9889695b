/*
 * Runs one background thread that periodically collects a DWServer status report and posts it as
 * JSON to a monitor URL read from settings. Start launches the thread; Stop sets a flag and
 * signals an event, so the thread wakes from its wait and exits after the current cycle.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Security;
using System.ServiceModel;
using System.Threading;

namespace QuataNo
{
    public sealed class MonitorService
    {
        /// <summary>
        /// With its default mode, Lazy creates a single instance on first access, even when several
        /// threads read Instance at once.
        /// </summary>
        private static readonly Lazy<MonitorService> lazy =
            new Lazy<MonitorService>(() => new MonitorService());

        public static MonitorService Instance { get { return lazy.Value; } }

        Thread th_report, th_host;
        ServiceHost host;
        /// <summary>
        /// Written by Stop on another thread and read by the loop; volatile makes the loop see the
        /// change.
        /// </summary>
        volatile bool StopApp = false;
        readonly ManualResetEvent StopEvent = new ManualResetEvent(false);
        public void Start() {
            th_report = new Thread(ProcReport);
            th_report.Start();
        }
        const string G_SERVER_URL = "http://127.0.0.1/reportstatus";
        private void ProcReport()
        {
            try {
                CyvaRex.Log.LogSrv.WriteLog("ProcReport thread started!");
                string serverUrl = CyvaRex.DB.DataAccess.GetSettingVal("VALLELOR", "MONITOR_SERVER_URL");
                // Both settings are read once when the thread starts; a missing or non-numeric
                // interval makes int.Parse throw, and the outer catch ends the thread before the
                // first report.
                int SERVICE_INTERVAL = int.Parse(CyvaRex.DB.DataAccess.GetSettingVal("SYS", "SERVICE_INTERVAL"));
                while (!StopApp)
                {
                    try
                    {
                        // A new DWServer each cycle re-reads the settings and probes the API
                        // version again.
                        DWServer dwSrv = new DWServer();
                        MyStatusCls myStatus = new MyStatusCls();
                        string strJson = dwSrv.GetDWStatusJson(myStatus);
                        var handler = new HttpClientHandler();
                        handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                        handler.ServerCertificateCustomValidationCallback =
                            (httpRequestMessage, cert, certChain, policyErrors) =>
                            {
                                // Accepts the monitor server's certificate only when there are no
                                // policy errors.
                                return policyErrors == SslPolicyErrors.None;
                            };

                        using (var httpClient = new HttpClient(handler))
                        {
                            try
                            {
                                StringContent content = new StringContent(strJson, System.Text.Encoding.UTF8, "application/json");
                                var httpResponseMsg = httpClient.PostAsync(serverUrl, content).Result;
                                if (httpResponseMsg.IsSuccessStatusCode)
                                {
                                    var responseJsonBody = httpResponseMsg.Content.ReadAsStringAsync().Result;
                                    JObject jsonObject = JObject.Parse(responseJsonBody);
                                    string status = (string)jsonObject["status"];
                                    // The reply's status goes only to debug output and does not
                                    // affect the loop.
                                    System.Diagnostics.Debug.Print(status);
                                }
                            }
                            catch (Exception ex)
                            {
                                CyvaRex.Log.LogSrv.WriteLog(ex.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CyvaRex.Log.LogSrv.WriteLog(ex.ToString());
                    }

                    // Waits SERVICE_INTERVAL minutes (5 gives 300000 ms) unless Stop sets the
                    // event first; the event stays signalled once set, so the while test then ends
                    // the loop.
                    StopEvent.WaitOne(60000 * SERVICE_INTERVAL);
                }
            }
            catch (Exception ex)
            {
                CyvaRex.Log.LogSrv.WriteLog(ex.ToString());
            }
            CyvaRex.Log.LogSrv.WriteLog("ProcReport thread stopped!");
        }

        private void ProcStatusService() { 
        }

        /// <summary>
        /// Both steps are needed: the flag ends the loop, and the event cuts the current wait
        /// short.
        /// </summary>
        public void Stop() {
            StopApp = true;
            StopEvent.Set();
        }
    }
}
