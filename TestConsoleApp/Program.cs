/*
 * Runs a one-shot status report. Main calls test, which starts the log, loads the monitor URL and
 * service interval from the settings database, builds a status JSON through DWServer and posts it
 * to that URL, printing the reply's "status" field on success. Nested try blocks turn any failure
 * into a console and log entry. After that the log is stopped and the program waits for Enter.
 * test2 repeats the settings read and post with a default client and prints the raw status code
 * and body.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using CyvaRex.Log;
using CyvaRex.DB;
using QuataNo;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace TestConsoleApp
{
    class Program
    {
        static void Main(string[] args)
        {
            test();
        }
        static void test()
        {

            try
            {
                //create log dir if it doesn't exist
                LogSrv.Start();
                //write start log
                LogSrv.WriteLog("ProcReport thread started!");

                //read web-server url
                DataAccess.InitSetting("VallelorMonitor.db", DBType.SQLLite, "");
                string apiUrl = DataAccess.GetSettingVal("VALLELOR", "MONITOR_SERVER_URL");

                // int.Parse throws on a missing or non-numeric value. The outer catch then logs it
                // and no report is sent. The interval is only logged here.
                int service_interval = int.Parse(DataAccess.GetSettingVal("SYS", "SERVICE_INTERVAL"));
                LogSrv.WriteLog(string.Format("api url:{0}, service_interval:{1}", apiUrl, service_interval.ToString()));


                try
                {
                    DWServer svr = new DWServer();
                    MyStatusCls status = new MyStatusCls();
                    string json = svr.GetDWStatusJson(status);
                    Console.WriteLine("Json:" + json);

                    //Define the HTTPClientHandler in HTTPclient, the server certificate validation callback accepts only certificates without policy errors

                    var handler = new HttpClientHandler();
                    handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    handler.ServerCertificateCustomValidationCallback =
                        (httpRequestMessage, cert, certChain, policyErrors) =>
                        {
                            // Any chain, name or availability error fails validation, so the post
                            // throws and the inner catch logs it.
                            return policyErrors == SslPolicyErrors.None;
                        };

                    using (var client = new HttpClient(handler))
                    {
                        //Define the post request
                        try
                        {
                            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                            // Result blocks until the post completes, and network or TLS failures
                            // surface as an AggregateException caught below.
                            var response = client.PostAsync(apiUrl, content).Result;
                            // A non-success status is neither printed nor logged.
                            if (response.IsSuccessStatusCode)
                            {
                                string strRet = response.Content.ReadAsStringAsync().Result;
                                JObject jResult = JObject.Parse(strRet);
                                // If the reply has no status field, the cast yields null and an
                                // empty line is printed. A body that isn't a JSON object makes
                                // Parse throw into the catch below.
                                string result = (string)jResult["status"];
                                Console.WriteLine(result);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.ToString());
                            LogSrv.WriteLog(ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    LogSrv.WriteLog(ex.ToString());
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                LogSrv.WriteLog(ex.ToString());
            }

            // Reached after every path through the catches, so the log is stopped even when the
            // report failed.
            LogSrv.WriteLog("ProcReport thread stopped!");
            LogSrv.Stop();
            Console.ReadLine();
        }
        static async Task test2( )
        {
            //read web-server url
            DataAccess.InitSetting("VallelorMonitor.db", DBType.SQLLite, "");
            string apiUrl = DataAccess.GetSettingVal("VALLELOR", "MONITOR_SERVER_URL");

            DWServer svr = new DWServer();
            MyStatusCls status = new MyStatusCls();
            string json = svr.GetDWStatusJson(status);
            using (var client = new HttpClient() )
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                // Unlike test, the response is printed whatever its status code, and exceptions
                // are not caught here.
                var response = client.PostAsync(apiUrl, content).Result;
                string result = response.Content.ReadAsStringAsync().Result;
                Console.WriteLine($"Status: {response.StatusCode}");
                Console.WriteLine($"Response: {result}");
            }
        }
    }
}
