using System;
using System.IO;
using System.Net;
using LogsSpace;

namespace NorneNia.Util
{
    /// <summary>
    /// What the deploy UI and the installer share: the relay's folder and path, its download from the
    /// console server, and the UI's exit codes.
    /// </summary>
    public class AproShare
    {
        /// <summary>
        /// The UI's exit code when the user closes it without deploying.
        /// </summary>
        public const int EXIT_UI_CANCEL = 30002;

        /// <summary>
        /// The UI's exit code when the deploy succeeded; the installer waits for it.
        /// </summary>
        public const int EXIT_UI_SUCCESS = 30001;

        private logs mlog;

        public AproShare(logs log)
        {
            mlog = log;
        }

        /// <summary>
        /// CommonApplicationData\BRIVERIA\relay, created when missing.
        /// </summary>
        public static string getRelayFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIVERIA", "relay");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }

        public static string getRelayPath()
        {
            return Path.Combine(getRelayFolder(), "RemoteRelayControl.exe");
        }

        /// <summary>
        /// Gets https://IP:PORT/apro/relay?version=V into getRelayPath(); returns "" or why it failed.
        /// </summary>
        public string downloadRelay(string ip, int port, string version)
        {
            string url = "https://" + ip + ":" + port + "/apro/relay?version=" + Uri.EscapeDataString(version);
            log("downloadRelay " + url);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("Authorization", AproSec.getSecToken());
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => { return true; };
            try
            {
                using (WebResponse response = request.GetResponse())
                using (Stream body = response.GetResponseStream())
                using (FileStream file = File.Create(getRelayPath()))
                {
                    body.CopyTo(file);
                }
            }
            catch (Exception e)
            {
                log("downloadRelay fail " + e.Message);
                return "download relay fail: " + e.Message;
            }
            return "";
        }

        public void log(string msg)
        {
            mlog.log(msg);
        }
    }
}
