// Stand-in for a PBB device's REST service and its config service, for the tests: an HttpListener on
// 127.0.0.1 that keeps its own inventory, apps, licences, certificates, firmware version, packages, log
// files and config files, and changes or reports that state for each request with the statuses the
// library expects. It is not the device's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Pritatro.Common.Tests.StandIns
{
    public class StandInPbbDevice : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Thread _thread;

        public StandInPbbDevice()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add(BaseAddress.ToString());
            _listener.Start();
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public Uri BaseAddress { get; private set; }

        // --- device state ---
        public string Password = "secret";
        public string SerialNumber = "PBB0001", Manufacturer = "Pritatro", Model = "LEX L10", Imei = "356938035643809";
        public string FirmwareVersion = "1.0.0", Staged = "no", RMVersion = "R1", HostFirmwareVersion = "H7.1", CodeplugVersion = "CP3";
        public int InactivityTimer = 300;
        public Dictionary<string, int> Apps = new Dictionary<string, int> { { "com.pritatro.ptt", 3 } };
        public List<string> Licenses = new List<string> { "PTT" };
        public List<string> Certificates = new List<string>();
        public bool SystemCertificatesEnabled = true;
        public List<string> Packages = new List<string>();
        public bool RebootRequested, FactoryReset;
        public string DeviceLog = "boot ok\nlink up\n";
        public Dictionary<string, byte[]> LogFiles = new Dictionary<string, byte[]>();
        public string TerminatedSession;

        // --- config service state ---
        public Dictionary<string, byte[]> ConfigFiles = new Dictionary<string, byte[]>();
        public string TcVersion = "TC2", ConfigSchemaVersion = "5", CfsHardwareId = "CFS-42", ConfigUserPassword = "admin";

        void Run()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception e) { Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); }
            }
        }

        static void Reply(HttpListenerContext context, int status, string type = null, byte[] body = null)
        {
            context.Response.StatusCode = status;
            if (type != null) context.Response.ContentType = type;
            body = body ?? new byte[0];
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        static void Json(HttpListenerContext context, string json, int status = 200)
        {
            Reply(context, status, "application/json", Encoding.UTF8.GetBytes(json));
        }

        static string Str(string value)
        {
            return value == null ? "null" : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        string Inventory()
        {
            return "{\"deviceInventory\":{\"serialNumber\":" + Str(SerialNumber) + ",\"manufacturer\":" + Str(Manufacturer)
                + ",\"model\":" + Str(Model) + ",\"imei\":" + Str(Imei) + ",\"fwVersion\":" + Str(FirmwareVersion)
                + ",\"inactivityTimer\":" + InactivityTimer + ",\"staged\":" + Str(Staged) + ",\"rmVersion\":" + Str(RMVersion)
                + ",\"lastPackage\":" + Str(Packages.LastOrDefault()) + ",\"certificates\":" + Str(string.Join(",", Certificates))
                + ",\"resultCode\":0,\"bpCodeplugVersion\":" + Str(CodeplugVersion) + ",\"bpHostFwVersion\":" + Str(HostFirmwareVersion) + "}}";
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            string text = Encoding.UTF8.GetString(body).Trim();
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath.TrimStart('/'));
            string name = path.Substring(path.IndexOf('/') + 1);
            string route = request.HttpMethod + " " + (path.Contains("/") && !path.StartsWith("certificate/") ? path.Substring(0, path.IndexOf('/') + 1) : path);

            switch (route)
            {
                case "POST password":
                    var password = Regex.Match(text, "\"Password\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value.Replace("\\/", "/");
                    if (password != Password) Reply(context, 401);
                    else Json(context, Inventory());
                    break;
                case "GET deviceInventory": Json(context, Inventory()); break;
                case "GET appInventory":
                    Json(context, "{\"appInventory\":[" + string.Join(",", Apps.Select(a => "{\"appName\":" + Str(a.Key) + ",\"appLabel\":" + Str(a.Key)
                        + ",\"versionCode\":" + a.Value + ",\"versionName\":" + Str(a.Value + ".0") + "}")) + "]}");
                    break;
                case "GET licenseInventory":
                    Json(context, "{\"licenseInventory\":[" + string.Join(",", Licenses.Select(l => "{\"featureName\":" + Str(l) + "}")) + "]}");
                    break;
                case "POST licenseInventory": Licenses.Add(text); Reply(context, 200); break;
                case "POST appInventory/": Apps[name] = body.Length; Reply(context, 200); break;
                case "POST deleteAppInventory/":
                    Reply(context, Apps.Remove(name) ? 200 : 404);
                    break;
                case "POST packageFile":
                    Packages.Add(text);
                    RebootRequested |= !request.KeepAlive;
                    Reply(context, 200);
                    break;
                case "POST deviceFirmware": FirmwareVersion = text; Reply(context, 202); break;
                case "POST factoryReset":
                    FactoryReset = true;
                    Apps.Clear();
                    Licenses.Clear();
                    Certificates.Clear();
                    Reply(context, 200);
                    break;
                case "POST terminateSession": TerminatedSession = text; Reply(context, 200); break;
                case "POST certificate/uninstallAllCACerts": Certificates.Clear(); Reply(context, 200); break;
                case "POST certificate/enableAllSystemCACerts": SystemCertificatesEnabled = true; Reply(context, 200); break;
                case "POST certificate/disableAllSystemCACerts": SystemCertificatesEnabled = false; Reply(context, 200); break;
                case "POST fileCollection":
                    string file = "uelog-" + (LogFiles.Count + 1) + ".txt";
                    LogFiles[file] = Encoding.UTF8.GetBytes(DeviceLog + text);
                    Json(context, "{\"fileCollection\":{\"fileName\":" + Str(file) + "}}", 201);
                    break;
                case "GET fileCollection/":
                    byte[] log;
                    if (LogFiles.TryGetValue(name, out log)) Reply(context, 200, "application/octet-stream", log);
                    else Reply(context, 404);
                    break;
                // config service
                case "GET config":
                    byte[] config;
                    if (ConfigFiles.TryGetValue(request.QueryString["FileTag"] ?? "", out config)) Reply(context, 200, "application/octet-stream", config);
                    else Reply(context, 404);
                    break;
                case "POST config": UploadConfig(context, body); break;
                case "GET version":
                    Json(context, "{\"TcVersion\":" + Str(TcVersion) + ",\"configSchemaVersion\":" + Str(ConfigSchemaVersion) + "}");
                    break;
                case "GET cfs_hardware_id": Reply(context, 200, "text/plain", Encoding.UTF8.GetBytes(CfsHardwareId)); break;
                case "GET serial": Reply(context, 200, "text/plain", Encoding.UTF8.GetBytes(SerialNumber)); break;
                case "PUT updateuser":
                    ConfigUserPassword = WebUtility.UrlDecode(text.Substring(text.IndexOf('=') + 1));
                    Reply(context, 200);
                    break;
                default:
                    if (route.StartsWith("POST certificate/installCACert/"))
                    {
                        Certificates.Add(path.Substring("certificate/installCACert/".Length));
                        Reply(context, 200);
                    }
                    else Reply(context, 404);
                    break;
            }
        }

        // multipart/form-data: each part a config file; a file that is not XML is rejected (419)
        void UploadConfig(HttpListenerContext context, byte[] body)
        {
            string boundary = "--" + context.Request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            var received = new Dictionary<string, byte[]>();
            foreach (string part in Encoding.UTF8.GetString(body).Split(new[] { boundary }, StringSplitOptions.RemoveEmptyEntries))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0) continue;
                string fileName = Regex.Match(part.Substring(0, split), "filename=\"?([^\";\r\n]+)").Groups[1].Value;
                string content = part.Substring(split + 4).TrimEnd('\r', '\n', '-');
                if (!content.TrimStart().StartsWith("<"))
                {
                    Reply(context, 419);
                    return;
                }
                received[fileName] = Encoding.UTF8.GetBytes(content);
            }
            foreach (var file in received) ConfigFiles[file.Key] = file.Value;
            Reply(context, 200);
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
