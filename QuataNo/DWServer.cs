/*
 * Collects a health snapshot from a server reached over HTTPS REST and returns it as a MyStatusCls
 * or as its JSON text. Constructing DWServer reads the connection settings and logs in with the
 * v3, then v2, then v1 session path. The first version that returns a token becomes the set of
 * endpoint paths in G_DWApiUrl. GetDWStatus then logs in again and reads system info, the server
 * list and the device list with the bearer token. It counts devices per server and status, adds
 * one ServerStatus per server, and finishes with the public IP and the report time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace QuataNo
{
    /// <summary>
    /// User and password pair nested in each Device when the device list is deserialized.
    /// </summary>
    public struct Credential
    {
        public string user;
        public string password;
    }

    /// <summary>
    /// One entry of the devices response; serverId links it to DWServerStru.id, and status is what
    /// GetDWStatus counts per server.
    /// </summary>
    public struct Device
    {
        public Credential credential;
                public string id;
        public string serverId;
        public string status;
        public string url;
    }
    /// <summary>
    /// Path and status of one storage entry listed under a server; it is deserialized into
    /// DWServerStru.Storages but takes no part in the counts.
    /// </summary>
    public struct Storage
    {
        public string path; 
        public string status; 
    }

    /// <summary>
    /// One entry of the servers response; Json.NET matches JSON property names to fields without
    /// regard to case, so Status and Storages bind like lowercase names.
    /// </summary>
    public struct DWServerStru
    {
        public string id;
        public string name;
        public List<Storage> Storages;
        public string Status;
        public string version;
    }
    /// <summary>
    /// Shape of the system info response; only name is used, as the site name.
    /// </summary>
    public struct DWSystemInfo
    {
        public string name;
        public List<string> servers;
        public string version;
    }

    /// <summary>
    /// One row of the report; DeviceStatus holds comma-separated status:count pairs such as
    /// online:2,offline:1, or stays null when no device points at the server.
    /// </summary>
    public struct ServerStatus
    {
        public string ServerName;
        public string Status;
        public string DeviceStatus;
        public string CameraPasswords;
        public string Version;
    }
    /// <summary>
    /// Report object filled by GetDWStatus and serialized to JSON; the constructor creates both
    /// lists so callers can add to them straight away.
    /// </summary>
    public class MyStatusCls
    {
        public string PublicIP { get; set; }
        public string SiteName;
        public List<ServerStatus> DWServerStatus { get; set; }
        public DateTime ReportTime { get; set; }
        public List<string> ExceptionLog { get; set; }
        public MyStatusCls() { 
            DWServerStatus = new List<ServerStatus>();
            ExceptionLog = new List<string>();
        }
    }

    /// <summary>
    /// Endpoint paths for one API version, built by SetDWAPIVersion; the fields stay null until a
    /// version is chosen.
    /// </summary>
    public struct DWApiUrl
    {
        public string CreateSession;
        public string Devices;
        public string SystemInfo;
        public string Servers;
    }
    /// <summary>
    /// Connection settings read from the DW rows of the settings store; the port is kept as text
    /// and concatenated into URLs.
    /// </summary>
    public struct DWLoginInfo
    {
        public string ip;
        public string port;
        public string username;
        public string password;
    }


    public class DWServer
    {
        private DWApiUrl G_DWApiUrl;
        /// <summary>
        /// Path templates whose api_version placeholder is replaced with v1, v2 or v3.
        /// </summary>
        private string DW_API_CREATE_SESSION = "/rest/api_version/login/sessions";
        private string DW_API_DEVICES = "/rest/api_version/devices";
        private string DW_API_SYSTEM_INFO = "/rest/api_version/system/info";
        private string DW_API_SERVERS = "/rest/api_version/servers";
        private DateTime G_Last_Run_Time = DateTime.Now;
        /// <summary>
        /// Detailed messages, including response bodies, are written only when this is below 3, so
        /// the default of 3 keeps them out of the log; the SYS LOG_LEVEL setting overrides it.
        /// </summary>
        private int SYS_LOG_LEVEL = 3;


        public DWServer()
        {
            try
            {
                // A missing value keeps 3; a non-numeric value makes int.Parse throw, and the
                // empty catch also keeps 3.
                string str_log_level = CyvaRex.DB.DataAccess.GetSettingVal("SYS", "LOG_LEVEL");
                if (!string.IsNullOrEmpty(str_log_level))
                    SYS_LOG_LEVEL = int.Parse(str_log_level);
            }
            catch { }
            try
            {
                DWLoginInfo dwlogin = new DWLoginInfo();
                dwlogin.ip = CyvaRex.DB.DataAccess.GetSettingVal("DW", "SERVER_IP");
                dwlogin.port = CyvaRex.DB.DataAccess.GetSettingVal("DW", "SERVER_PORT");
                dwlogin.username = CyvaRex.DB.DataAccess.GetSettingVal("DW", "SERVER_USER");
                dwlogin.password = CyvaRex.DB.DataAccess.GetSettingVal("DW", "SERVER_PASS");
                // Tries the newest path first, and each fallback runs only when the previous
                // attempt returned null or empty text, so up to three login posts happen here; the
                // token only selects the version and is then dropped.
                string dw_api_token = GetDWServerApiToken(dwlogin, DW_API_CREATE_SESSION.Replace("api_version", "v3"));
                if (string.IsNullOrEmpty(dw_api_token))
                {
                    dw_api_token = GetDWServerApiToken(dwlogin, DW_API_CREATE_SESSION.Replace("api_version", "v2"));
                    if (string.IsNullOrEmpty(dw_api_token))
                    {
                        dw_api_token = GetDWServerApiToken(dwlogin, DW_API_CREATE_SESSION.Replace("api_version", "v1"));
                        if (string.IsNullOrEmpty(dw_api_token))
                        {
                            CyvaRex.Log.LogSrv.WriteLog("Can not set the api version, event v1.");
                        }
                        else
                        {
                            G_DWApiUrl = SetDWAPIVersion("v1");
                        }
                    }
                    else {
                        G_DWApiUrl =SetDWAPIVersion("v2");
                    }
                }
                else
                {
                    G_DWApiUrl = SetDWAPIVersion("v3");
                }
            }
            catch (Exception ex)
            {
                CyvaRex.Log.LogSrv.WriteLog(ex.ToString());
            }
        }
                /// <summary>
                /// Fills myStatus in place and also returns it. The requests run in a fixed order:
                /// system info, servers, devices, then counting. A request with a non-success
                /// status leaves its earlier value (unchanged site name, empty list) and the later
                /// steps still run.
                /// </summary>
                public MyStatusCls GetDWStatus(MyStatusCls myStatus) { 
            DWLoginInfo dwlogin = new DWLoginInfo();
            string token = "";
            dwlogin.ip = CyvaRex.DB.DataAccess.GetSettingVal("DW","SERVER_IP");
            dwlogin.port = CyvaRex.DB.DataAccess.GetSettingVal("DW", "SERVER_PORT");
            dwlogin.username = CyvaRex.DB.DataAccess.GetSettingVal("DW","SERVER_USER");
            dwlogin.password = CyvaRex.DB.DataAccess.GetSettingVal("DW","SERVER_PASS");
            
            // A fresh login using the CreateSession path of the version chosen in the constructor.
            token = GetDWServerApiToken(dwlogin);
            if (string.IsNullOrEmpty(token))
            {
                // Without a token the report holds one row named by the IP, plus the site name
                // last stored in settings, which the system info step keeps current on successful
                // runs.
                ServerStatus serverStatus = new ServerStatus();
                serverStatus.ServerName = dwlogin.ip; 
                serverStatus.Status = "Can not get token!";
                myStatus.DWServerStatus.Add(serverStatus);
                myStatus.SiteName = CyvaRex.DB.DataAccess.GetSettingVal("DW", "SITE_NAME");
            }
            else {
                var handler = new HttpClientHandler();
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ServerCertificateCustomValidationCallback =
                    (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return true;
                    };
                string str_url = "";
                using (var httpClient = new HttpClient(handler))
                {
                    try
                    {
                        // The bearer header is set once on the client, so all three GET calls
                        // carry it.
                        httpClient.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", token);
                        httpClient.DefaultRequestHeaders.Accept.Clear();
                        httpClient.DefaultRequestHeaders.Accept.Add(
                            new MediaTypeWithQualityHeaderValue("application/json"));
                        string str_response = "";
                        List<DWServerStru> servers = new List<DWServerStru>();
                        List<Device> devices = new List<Device>();
                        Dictionary<string, Dictionary<string, int>> devices_cnt_in_server = new Dictionary<string, Dictionary<string, int>>();
                        try {
                            //GET System Info
                            str_url = "https://" + dwlogin.ip + ":" + dwlogin.port + G_DWApiUrl.SystemInfo;
                            // .Result blocks this thread until the response arrives, so the whole
                            // method runs synchronously.
                            var responseSysInfo = httpClient.GetAsync(str_url).Result;
                            if (responseSysInfo.IsSuccessStatusCode)
                            {
                                str_response = responseSysInfo.Content.ReadAsStringAsync().Result;
                                if(SYS_LOG_LEVEL <3)
                                    CyvaRex.Log.LogSrv.WriteLog("System info result:" + str_response);

                                DWSystemInfo systemInfo = JsonConvert.DeserializeObject<DWSystemInfo>(str_response);
                                if (SYS_LOG_LEVEL < 3)
                                    CyvaRex.Log.LogSrv.WriteLog("System info SiteName:" + systemInfo.name);
                                myStatus.SiteName = systemInfo.name;
                                // Stores the site name so the no-token branch can still report it;
                                // single quotes are doubled so the name fits inside the SQL string
                                // literal, and null is stored as empty text.
                                CyvaRex.DB.DataAccess.ExecSQL("update Setting set Val='"+ (myStatus.SiteName ?? "").Replace("'", "''") + "' where Key='DW' and code='SITE_NAME'");
                            }
                            // Get Servers
                            str_url = "https://" + dwlogin.ip + ":" + dwlogin.port + G_DWApiUrl.Servers;
                            var responseServers = httpClient.GetAsync(str_url).Result;
                            if (responseServers.IsSuccessStatusCode)
                            {
                                str_response = responseServers.Content.ReadAsStringAsync().Result;
                                if(SYS_LOG_LEVEL <3)
                                    CyvaRex.Log.LogSrv.WriteLog("Servers response:" + str_response);

                                // Replaces the empty list; when this request fails the list stays
                                // empty and no server rows are produced.
                                servers = JsonConvert.DeserializeObject<List<DWServerStru>>(str_response);
                                if (SYS_LOG_LEVEL < 3)
                                {
                                    string strServers = "";
                                    foreach (var server in servers) {
                                        strServers += "id:" + server.id + "\r\n";
                                        strServers += "name:" + server.name + "\r\n";
                                        strServers += "Status:" + server.Status + "\r\n";
                                        strServers += "version:" + server.version + "\r\n";
                                    }
                                    CyvaRex.Log.LogSrv.WriteLog("Servers:\r\n" + strServers);
                                }
                            }
                            //Get Devices count

                            str_url = "https://" + dwlogin.ip + ":" + dwlogin.port + G_DWApiUrl.Devices;
                            var responseDevices = httpClient.GetAsync(str_url).Result;
                            if (responseDevices.IsSuccessStatusCode)
                            {
                                str_response = responseDevices.Content.ReadAsStringAsync().Result;
                                if(SYS_LOG_LEVEL <3)
                                    CyvaRex.Log.LogSrv.WriteLog("Devices response:" + str_response);
                                
                                devices = JsonConvert.DeserializeObject<List<Device>>(str_response);
                                if (SYS_LOG_LEVEL < 3)
                                {
                                    string strDevices = "";
                                    foreach (var device in devices)
                                    {
                                        strDevices += "id:" + device.id + "\r\n";
                                        strDevices += "serverId:" + device.serverId + "\r\n";
                                        strDevices += "status:" + device.status + "\r\n";
                                        strDevices += "url:" + device.url + "\r\n";
                                    }
                                    CyvaRex.Log.LogSrv.WriteLog("Devices:\r\n" + strDevices);
                                }
                            }

                            // Builds serverId to status to count. For example, devices (A,
                            // online), (A, online), (B, null) give A: {online:2} and B:
                            // {unknown:1}, because a null or empty status is counted as unknown.
                            foreach (Device device in devices) {
                                // A null serverId makes Dictionary.ContainsKey throw
                                // ArgumentNullException; this per-device catch logs the device's
                                // fields and adds the message to ExceptionLog, then the loop moves
                                // on to the next device.
                                try {
                                    string d_status = string.IsNullOrEmpty(device.status) ? "unknown" : device.status;
                                    if (devices_cnt_in_server.ContainsKey(device.serverId))
                                    {
                                        if (devices_cnt_in_server[device.serverId].ContainsKey(d_status)) {
                                            devices_cnt_in_server[device.serverId][d_status] += 1;
                                        }
                                        else
                                            devices_cnt_in_server[device.serverId].Add(d_status,1);
                                
                                    }
                                    else
                                    {
                                        Dictionary<string, int> cnt_by_status = new Dictionary<string, int>();
                                        cnt_by_status.Add(d_status, 1);
                                        devices_cnt_in_server.Add(device.serverId, cnt_by_status);
                                    }
                            } catch (Exception ex) {
                                    CyvaRex.Log.LogSrv.WriteLog("Devices count:" + devices.Count.ToString());
                                    CyvaRex.Log.LogSrv.WriteLog(ex.ToString()  + "\r\ndevice.serverId:" + device.serverId + "\r\ndevice.status:" + (device.status == null ? "null" : device.status) + "\r\n");
                                    myStatus.ExceptionLog.Add(ex.ToString());
                                }
                            }
                            // Replaces the list, dropping any rows the caller put into myStatus
                            // before the call.
                            myStatus.DWServerStatus = new List<ServerStatus>();
                            foreach (DWServerStru server in servers)
                            {
                                ServerStatus serverStatus = new ServerStatus();
                                serverStatus.ServerName = server.name;
                                serverStatus.Status = server.Status;
                                serverStatus.Version = server.version;
                                // Servers with no matching device keep DeviceStatus null.
                                if (devices_cnt_in_server.ContainsKey(server.id))
                                {
                                    foreach (KeyValuePair<string, int> status_cnt in devices_cnt_in_server[server.id])
                                    {
                                        // Each pair gets a leading comma, and the null start
                                        // concatenates as empty text; ,online:2,offline:1 then
                                        // loses its first character below to become
                                        // online:2,offline:1. Every inner dictionary has at least
                                        // one pair, so Substring(1) always has a character to
                                        // drop.
                                        serverStatus.DeviceStatus += "," + status_cnt.Key + ":" + status_cnt.Value.ToString();
                                    }
                                    serverStatus.DeviceStatus = serverStatus.DeviceStatus.Substring(1);
                                }
                                myStatus.DWServerStatus.Add(serverStatus);
                            }
                        } catch (Exception ex) {
                            // An exception anywhere in the sequence skips the remaining steps;
                            // rows already added stay in the report, and the message goes to both
                            // the log and ExceptionLog.
                            CyvaRex.Log.LogSrv.WriteLog(ex.ToString());
                            myStatus.ExceptionLog.Add(ex.ToString());
                        }    
                    }
                    catch (Exception ex)
                    {
                        CyvaRex.Log.LogSrv.WriteLog(ex.ToString());
                        myStatus.ExceptionLog.Add(ex.ToString());
                    }
                }
            }
            // Runs in both branches after the server calls; GetPublicIP returns empty text on
            // failure, and that is replaced by a readable message.
            myStatus.PublicIP = GetPublicIP();
            if (string.IsNullOrWhiteSpace(myStatus.PublicIP))
                myStatus.PublicIP = "Can't get the internet IP";
            myStatus.ReportTime = DateTime.Now;
            return myStatus;
        }

        /// <summary>
        /// Runs the full collection before serializing with Json.NET, so it has the same network
        /// cost as GetDWStatus.
        /// </summary>
        public string GetDWStatusJson(MyStatusCls myStatus) {
            return JsonConvert.SerializeObject(GetDWStatus(myStatus));
        } 

        /// <summary>
        /// Uses the session path chosen in the constructor.
        /// </summary>
        private string GetDWServerApiToken(DWLoginInfo p_dwlogin) {
            return GetDWServerApiToken(p_dwlogin, G_DWApiUrl.CreateSession);
        }
        /// <summary>
        /// Posts username, password and setCookie as JSON to the given path and returns the reply's
        /// token property. It returns empty text on a non-success status or any exception, and null
        /// when the reply has no token property; callers test both cases with IsNullOrEmpty.
        /// </summary>
        private string GetDWServerApiToken(DWLoginInfo p_dwlogin, string p_token_url)
        {
            string accessToken = "";
            try
            {

                string str_url = "https://" + p_dwlogin.ip + ":" + p_dwlogin.port + p_token_url;

                //Enter User name and password in JSON format in Content.
                var data = new {
                    username = p_dwlogin.username,
                    password = p_dwlogin.password,
                    setCookie = true,
                };
                var json = JsonConvert.SerializeObject(data);
                string responseToken = "";
                HttpClientHandler handler = new HttpClientHandler();
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ServerCertificateCustomValidationCallback =
                    (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return true;
                    };

                using (var httpClient = new HttpClient(handler))
                {
                    try
                    {
                        StringContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                        // Sets the media type again, without the charset parameter that
                        // StringContent adds.
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                        //Post call to get the token value
                        var httpResponseMsg = httpClient.PostAsync(str_url, content).Result;
                        if (httpResponseMsg.IsSuccessStatusCode)
                        {
                            responseToken = httpResponseMsg.Content.ReadAsStringAsync().Result;
                            if(SYS_LOG_LEVEL <3)
                                CyvaRex.Log.LogSrv.WriteLog("token result received");
                            // JObject.Parse throws on a body that is not a JSON object; the inner
                            // catch logs it and the method returns empty text.
                            JObject jsonObject = JObject.Parse(responseToken);
                            accessToken = (string)jsonObject["token"];
                            if (SYS_LOG_LEVEL < 3)
                                CyvaRex.Log.LogSrv.WriteLog("token:" + (string.IsNullOrEmpty(accessToken) ? "empty" : "received"));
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
            return accessToken;
        }
        /// <summary>
        /// Asks each lookup service in order and stops at the first one that answers without an
        /// exception, even if the answer is not an address. Only that answer goes to IsValidIP.
        /// Each failing service costs a 3 second pause before the next, so five failures add 15
        /// seconds.
        /// </summary>
        public string GetPublicIP()
        {
            string[] ipServices = {
            "https://api.ipify.org",
            "https://icanhazip.com",
            "http://checkip.amazonaws.com",
            "https://ipinfo.io/ip",
            "https://ifconfig.me/ip"
        };

            string ip = "";
            using (WebClient client = new WebClient())
            {
                foreach (var url in ipServices)
                {
                    try
                    {
                        // Trim removes surrounding whitespace, such as a trailing newline, before
                        // validation.
                        ip = client.DownloadString(url).Trim();
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(3000);
                        // Try next service
                    }
                }
            }

            if (IsValidIP(ip))
            {
                return ip;
            }

            return "";
        }
        private bool IsValidIP(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            var parts = ip.Split('.');
            if (parts.Length != 4)
                return false;

            foreach (var part in parts)
            {
                if (!int.TryParse(part, out int num) || num < 0 || num > 255)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces the api_version placeholder in each template and logs the chosen version; for
        /// example, v2 turns /rest/api_version/devices into /rest/v2/devices.
        /// </summary>
        private DWApiUrl SetDWAPIVersion(string api_version) { 
            DWApiUrl dwapiurl = new DWApiUrl();
            dwapiurl.CreateSession = DW_API_CREATE_SESSION.Replace("api_version",api_version);
            dwapiurl.Devices = DW_API_DEVICES.Replace("api_version", api_version);
            dwapiurl.SystemInfo = DW_API_SYSTEM_INFO.Replace("api_version", api_version);
            dwapiurl.Servers = DW_API_SERVERS.Replace("api_version", api_version);
            CyvaRex.Log.LogSrv.WriteLog("API Version "+api_version);
            return dwapiurl;
        }
    }
}
