/*
 * Runs as an installer custom action that deploys a client either through an interactive
 * executable or silently through a relay program. Install picks the path from the serverip
 * parameter. The silent path reads server settings over HTTPS, validates IPs and ports, downloads
 * the relay, and runs it with a built argument line, treating any exit code but 20000 as failure.
 * The fields mOutPath, mFotaDumpPath, mFotaDumpFolder and mTaskId are filled early in runSilent,
 * and writeErrorTxt reads them later to decide where failure text goes. Uninstall runs the relay's
 * remove mode and then deletes the relay folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Net;
using NorneNia.Util;
using System.Diagnostics;
using ManualSetup.Util;
using ManuelSetup.Util;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ManualSetup
{
    //這個屬性可以判別此類別是否有執行自訂動作
    [System.ComponentModel.RunInstaller(true)]
    public class ManualDeployInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Name of the installer context parameter that holds the installer assembly's full path;
        /// its directory is taken from it.
        /// </summary>
        public const string KEY_ASSEMBLY_PATH = @"assemblypath";

        /// <summary>
        /// Names of optional yes/no context parameters; each becomes a relay flag only when its
        /// value is exactly "1".
        /// </summary>
        public const string mKeyBackup = "backup";
        public const string mKeyOldMsi= "oldmsi";
        public const string mKeyReverseinstall = "reverseinstall";
        private LogsSpace.logs mlog = new LogsSpace.logs("ManualSetup", true);
        /// <summary>
        /// File that receives failure text; when empty, writeErrorTxt only logs.
        /// </summary>
        public String mOutPath = "";

        /// <summary>
        /// Both stay empty unless a taskid parameter is given. A non-empty mFotaDumpPath switches
        /// writeErrorTxt to JSON output.
        /// </summary>
        public String mFotaDumpPath = "";
        public String mFotaDumpFolder = "";

        public string mTaskId = "";

        public ManualDeployInstaller()
        {
        }
        /// <summary>
        /// Returns result only when cmd is exactly "1"; "true", "yes", "01", null or empty all give
        /// "". For example, backup=1 yields " -backup ", while backup=true yields nothing.
        /// </summary>
        public string getCmdCheckStr(String cmd, String result)
        {

            if ((cmd != null) && (cmd.Length > 0))
            {
                if (cmd.CompareTo("1") == 0)
                {
                    return result;
                }
            }
            return "";
        }

        /// <summary>
        /// The message is always logged. With a task id set, a JSON record is written to the dump
        /// file, overwriting earlier content. Otherwise the plain message goes to mOutPath if one
        /// was given.
        /// </summary>
        public void writeErrorTxt(String msg)
        {
            log(msg);
            if (mFotaDumpPath.Length > 0)
            {
                // The folder is created only when missing; the delete is reached only in that same
                // branch. A failure here is logged and the write below is still attempted.
                if (!Directory.Exists(mFotaDumpFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(mFotaDumpFolder);
                        if (File.Exists(mFotaDumpPath))
                        {
                            File.Delete(mFotaDumpPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        log("writeErrorTxt create folder or delete file " + ex.Message);
                    }
                }
                // JsonConvert.ToString returns a quoted and escaped JSON string, so quotes or
                // newlines in msg or mTaskId keep the record valid JSON.
                String strResult = "{ \"code\": \"0x8280C351\" ,\"msg\":" + JsonConvert.ToString(msg) + ",\"taskid\":" + JsonConvert.ToString(mTaskId) + " ,\"type\":\"clientfota\"}";
                writeText(mFotaDumpPath, strResult);

                return;
            }
            if ((mOutPath == null) || (mOutPath.Length == 0))
            {
                return;
            }
            writeText(mOutPath, msg);
        }
        /// <summary>
        /// The caller's value wins when non-empty; otherwise the server's default is used. Note the
        /// argument order: default first, override second.
        /// </summary>
        public String getKeyValue(String defaultValue, String key)
        {
            if ((key != null) && (key.Length > 0))
            {
                return key;
            }
            return defaultValue;
        }
        public String getVersion()
        {
            String[] inVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');
            return inVersion[1] + "." + inVersion[2] + "." + inVersion[3];
        }
        //自訂的安裝動作
        public override void Install(IDictionary savedState)
        {
            log("Install start ");

            // The base installer steps run before the custom deploy, so a throw below makes the
            // whole install fail.
            base.Install(savedState);

            String assemblypath = Context.Parameters[KEY_ASSEMBLY_PATH];
            // serverip must be present among the parameters. An empty value selects the
            // interactive executable; any other value selects the silent relay.
            string serverIP = Context.Parameters["serverip"];
            if (serverIP.Length == 0)
            {
                log("before runUI ===");
                runUI(assemblypath);
                log("after runUI ===");
            }
            else
            {
                log("before runSilent ===");
                runSilent(serverIP, assemblypath);
                log("after runSilent ===");

            }
        }

        /// <summary>
        ///   call service to install
        /// </summary>
        /// <param name="serverIP"></param>
        /// <param name="assemblypath"></param>
        public void runSilent(String serverIP, String assemblypath)
        {


            String tmpPort = Context.Parameters["serverport"];
            String tmpClientIP = Context.Parameters["clientip"];
            String clientPort = Context.Parameters["clientport"];
            String desktopPort = Context.Parameters["desktopport"];
            String undeployPort = Context.Parameters["undeployport"];
            String tmpTimeout = Context.Parameters["timeout"];
            String inAccount = Context.Parameters["account"];
            String inPassword = Context.Parameters["password"];

            String inBackup = Context.Parameters[mKeyBackup];
            String inOldMsi = Context.Parameters[mKeyOldMsi];
            String inReverseInstall = Context.Parameters[mKeyReverseinstall];

            String inIgnore_client_exist = Context.Parameters["ignore_client_exist"];
            String inOnly_newer_version = Context.Parameters["only_newer_version"];
            String clientFotaTaskID = Context.Parameters["taskid"];

            // A task id redirects every failure report to a fixed fota.txt under the common
            // application data folder. mOutPath is pointed there as well, so the relay's -out
            // option writes to the same file.
            if (clientFotaTaskID.Length != 0)
            {
                mFotaDumpFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                mFotaDumpFolder += "\\BRIVERIA\\aprofota";
                mFotaDumpPath = mFotaDumpFolder + "\\fota.txt";

                mOutPath = mFotaDumpPath;
                mTaskId = clientFotaTaskID;
            }
            else
            {
                mOutPath = Context.Parameters["outfail"];
            }



            String tmpOutOption = "";

            String tmpFBackup = "";
            String tmpFOldmsi = "";
            String tmpFReverseInstall = "";

            String tmpFIgnore_client_exist = "";
            String tmpFOnly_newer_version = "";
            String clientFotaTaskIDcmd = "";
            if (clientFotaTaskID.Length > 0)
            {
                clientFotaTaskIDcmd = " -taskid  " + quoteArg(clientFotaTaskID);
            }
            String dir = Path.GetDirectoryName(assemblypath);

            AproShare aproShare = new AproShare(mlog);
            ServerInfo inServerInfo = null;

            int tmpServerPort = 0;
            //default 15s
            int timeout = 15;
            // An empty timeout becomes 15. A non-numeric one fails to parse and leaves the initial
            // 15. The value is then turned into milliseconds: "30" becomes 30000, and the relay
            // receives that millisecond figure.
            if (tmpTimeout.Length == 0)
            {
                tmpTimeout = "15";
            }
            try
            {
                timeout = int.Parse(tmpTimeout);
                Console.WriteLine("timeout =" + timeout);
            }
            catch (FormatException)
            {

            }
            timeout = timeout * 1000;

            if (!NetworkUtil.isValidateIPv4(serverIP))
            {//check format
                writeErrorTxt("server ip :" + serverIP + " format error");
                throw new FormatException("server ip :" + serverIP + " format error");
            }

            // The server port defaults to 10632 when not given.
            if (tmpPort.Length == 0)
            {
                tmpPort = "10632";
            }

            try
            {//check server info
                tmpServerPort = int.Parse(tmpPort);
            }
            catch (Exception e)
            {
                writeErrorTxt("port is error : " + e.Message);
                throw new FormatException("server port :" + tmpPort + " format error");
            }

            // Fetches three server endpoints and fails the install if any of them is missing or
            // incomplete.
            inServerInfo = getServerDefaultInfo(serverIP, tmpServerPort, timeout);
            if (inServerInfo.result == false)
            {
                writeErrorTxt("connect server fail");
                throw new WebException("connect server fail");
            }
            //check client info
            if (tmpClientIP.Length > 0)
            {//有輸入
                // Unlike the server IP checks, a bad client IP throws without calling
                // writeErrorTxt.
                if (!NetworkUtil.isValidateIPv4(tmpClientIP))
                {
                    throw new FormatException("clientip ip :" + tmpClientIP + " format error");
                }
            }
            else
            {//自動判斷client ip
                // First asks for the local address used to reach the server. If that is empty, it
                // falls back to the Ethernet IPv4 list, which must hold exactly one address; zero
                // or several abort the install.
                tmpClientIP = NorneNia.GlobalApi.network.getDeviceIp(serverIP, tmpServerPort);
                log("device client ip =" + tmpClientIP);
                if (tmpClientIP.Length == 0)
                {
                    String[] allLocalIPv4 = NetworkUtil.GetAllLocalIPv4(NetworkInterfaceType.Ethernet, serverIP);
                    if ((allLocalIPv4 == null) || (allLocalIPv4.Length == 0))
                    {
                        log("no client ip");
                        throw new FormatException("No matching client ip,please check local ip");
                    }
                    else if (allLocalIPv4.Length > 1)
                    {
                        log("multi client ip");
                        throw new FormatException("Too many client ip");
                    }
                    tmpClientIP = allLocalIPv4[0];
                }
            }
            // downloadRelay returns an error message, with an empty string meaning success.
            String downloadResult = aproShare.downloadRelay(serverIP, tmpServerPort, getVersion());
            if (downloadResult.Length > 0)
            {
                writeErrorTxt(downloadResult);
                throw new FormatException(downloadResult);
            }

            ProcessStartInfo processStart = new ProcessStartInfo();
            processStart.FileName = AproShare.getRelayPath();
            if (mOutPath.Length > 0)
            {
                // The relay is told to write its own failure text to the same output file.
                tmpOutOption = " -out \"" + mOutPath + "\" ";
            }

            inAccount = getKeyValue(inServerInfo.account, inAccount);
            inPassword = getKeyValue(inServerInfo.password, inPassword);
            clientPort = getKeyValue(inServerInfo.portClient, clientPort);
            desktopPort = getKeyValue(inServerInfo.portDesktop, desktopPort);
            undeployPort = getKeyValue(inServerInfo.portUnDeploy, undeployPort);
           
            tmpFBackup = getCmdCheckStr(inBackup, " -backup ");
            tmpFOldmsi = getCmdCheckStr(inOldMsi, " -oldmsi ");
            tmpFReverseInstall = getCmdCheckStr(inReverseInstall, " -reverseInstall ");
            tmpFIgnore_client_exist = getCmdCheckStr(inIgnore_client_exist, " -ignore_client_exist ");
            tmpFOnly_newer_version = getCmdCheckStr(inOnly_newer_version, " -only_newer_version ");
            // Values that may hold spaces or quotes go through quoteArg. The server and client IPs
            // are passed unquoted because both were validated as IPv4 above, and the timeout is an
            // int.
            processStart.Arguments = "-apromanueSlientlinstall  -logAnthorFile _slient " +
                " -serverip " + serverIP +
                " -serverport " + quoteArg(tmpPort) +
                " -clientip " + tmpClientIP +
                " -clientport " + quoteArg(clientPort) +
                " -account " + quoteArg(inAccount) + " -password " + quoteArg(inPassword) +
                " -desktopport " + quoteArg(desktopPort) + " -undeployport " + quoteArg(undeployPort) +
                " -manuelport " + quoteArg(inServerInfo.portManuel) + " -autoport " + quoteArg(inServerInfo.portAuto) + " -console_version "
                + quoteArg(inServerInfo.serverversion) + " -timeout " + timeout +" " +
                tmpFBackup + tmpFOldmsi + tmpFReverseInstall + tmpFIgnore_client_exist + tmpFOnly_newer_version +
                tmpOutOption + clientFotaTaskIDcmd;
            processStart.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            System.Diagnostics.Process p = System.Diagnostics.Process.Start(processStart);

            p.WaitForExit();
            int inRet = p.ExitCode;
            p.Close();
            log("run code = " + inRet);
            // 20000 is the relay's success code. Throwing here makes the installer treat the
            // install as failed.
            if (inRet != 20000)
            {
                throw new System.ApplicationException("Deploy Installation aborted!");
            }



        }
        /// <summary>
        ///   call UI  to install
        /// </summary>
        /// <param name="assemblypath"></param>
        public void runUI(String assemblypath)
        {
            String dir = Path.GetDirectoryName(assemblypath);
            // The interactive setup program is expected beside the installer assembly, and
            // receives the trimmed version from getVersion.
            String setupProfile = dir + @"\NorneNia.exe";

            System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                FileName = setupProfile,
                Arguments = " -briveria2357start -msiversion " + getVersion()
            });

            p.WaitForExit();

            int inRet = p.ExitCode;
            p.Close();
            log("exit code=" + inRet);
            if (inRet != AproShare.EXIT_UI_SUCCESS)
            {
                throw new System.ApplicationException("Deploy  Installation aborted!");
            }

        }

        public override void Uninstall(IDictionary savedState)
        {
            log("Uninstall");
            String dir = Path.GetDirectoryName(Context.Parameters[KEY_ASSEMBLY_PATH]);
            // The relay's silent remove is attempted only if the relay exists. Its exit code is
            // only logged, and exceptions are swallowed so uninstall continues.
            if (File.Exists(AproShare.getRelayPath()))
            {
                try
                {
                    System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = AproShare.getRelayPath(),
                        Arguments = "-aproSlientRemove"
                    });

                    p.WaitForExit();
                    int inRet = p.ExitCode;
                    p.Close();
                    log("run code = " + inRet);
                }
                catch (Exception ex)
                {
                    log("aproSlientRemove ex = " + ex.Message);
                }
            }
            try
            {
                // The relay folder is deleted recursively; a failure is logged and does not stop
                // base.Uninstall.
                Directory.Delete(AproShare.getRelayFolder(), true);
            }
            catch (Exception ex)
            {
                log("Delete relay = " + ex.Message);
            }

            base.Uninstall(savedState);
        }
        //覆寫 Rollback 事件。此為分段動作事件，在分段動作發生嚴重錯誤狀況時，會此動作事件。
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            log("Rollback");
        }
        //覆寫 Commit 事件。此為分段動作事件，在分段動作成功時，會執行此動作事件。
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            log("Commit");
        }

        public void log(String msg)
        {
            mlog.log(msg);
        }

        /// <summary>
        /// Quotes one relay argument by the Windows command-line rules, so that a value holding
        /// spaces or quotes reaches the relay as one argument, as it is.
        /// </summary>
        private static String quoteArg(String value)
        {
            // Backslashes just before a quote are doubled and the quote is escaped. For example,
            // a"b becomes a\"b, and x\"y becomes x\\\"y. A null value is treated as empty and
            // yields "".
            value = Regex.Replace(value ?? "", "(\\\\*)\"", "$1$1\\\"");
            // Trailing backslashes are doubled because the closing quote follows. For example,
            // C:\dir\ becomes "C:\dir\\", which the relay reads back as C:\dir\.
            return "\"" + Regex.Replace(value, "(\\\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Overwrites the file with text. It returns false and logs on any failure instead of
        /// throwing.
        /// </summary>
        private bool writeText(String filename, String text)
        {
            StreamWriter sw = null;
            bool result = false;
            try
            {
                sw = new StreamWriter(filename);
                sw.Write(text);
                sw.Close();
                result = true;
            }
            catch (Exception ex)
            {
                log("writetext fail " + ex.Message);
                result = false;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
            }
            return result;
        }

        /// <summary>
        ///      read the response of the given https url
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private String getServerRes(String ip, int port, int timeout)
        {

            // This sets TLS 1.2 for the whole process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The ip argument is used as the full request URL, as built by getServerDefaultInfo.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ip);
            request.Timeout = timeout;
            request.Headers.Add("Authorization", AproSec.getSecToken());
            request.ServerCertificateValidationCallback += delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
            {
                return true; // **** Always accept
            };

            String strRead = "";
            StreamReader sReader = null;
            try
            {
                // Any WebException, including an HTTP error status, leaves strRead empty, which
                // callers treat as failure. Only timeouts and connect failures are logged.
                sReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());
                strRead = sReader.ReadToEnd();
                sReader.Close();
            }
            catch (WebException ex)
            {
                if ((ex.Status == WebExceptionStatus.Timeout) || (ex.Status == WebExceptionStatus.ConnectFailure))
                {

                    log("dont connect server =" + ex.Message);

                }
            }
            finally
            {
                if (sReader != null)
                {
                    sReader.Close();
                }
            }

            return strRead;
        }

        /// <summary>
        /// get manuel/auto port default portclient portweb
        /// </summary>
        /// <param name="inputServerIp"></param>
        /// <param name="serverport"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public ServerInfo getServerDefaultInfo(String inputServerIp, int serverport, int timeout)
        {
            log("inputServerIp=" + inputServerIp + ",serverport" + serverport);
            ServerInfo info = new ServerInfo();
            info.result = false;
            String httpsHead = "https://";
            // All three endpoints share the same https host and port; each must return a non-empty
            // body.
            String consoleIni = httpsHead + inputServerIp + ":" + serverport + "/" + "setting";
            String agentIni = httpsHead + inputServerIp + ":" + serverport + "/" + "apro/port";
            String defaultAccount = httpsHead + inputServerIp + ":" + serverport + "/" + "apro/account";
            String strRead = getServerRes(consoleIni, serverport, timeout);
            if (strRead.Length == 0)
            {
                log("dont get console ini");
                return info;
            }

            String strAgent = getServerRes(agentIni, serverport, timeout);
            if (strAgent.Length == 0)
            {
                log("dont get agent ini");
                return info;
            }
            String strDefaultAccount = getServerRes(defaultAccount, serverport, timeout);
            if (strDefaultAccount.Length == 0)
            {
                log("dont get defailt account ");
                return info;
            }


            dynamic json = null;
            dynamic jsonAgent = null;
            dynamic jsonAccount = null;
            try
            {

                json = JsonConvert.DeserializeObject(strRead);
                jsonAgent = JsonConvert.DeserializeObject(strAgent);

                jsonAccount = JsonConvert.DeserializeObject(strDefaultAccount);
                // The settings body must have ManualDeploy, AutoDeploy and Version. If any is
                // null, result stays false.
                info.portManuel = json["ManualDeploy"];
                info.portAuto = json["AutoDeploy"];
                info.serverversion = json["Version"];

                if ((info.portManuel == null) || (info.portAuto == null) || (info.serverversion == null))
                {
                    log("no settings info");
                    return info;
                }

                // The account body must expose account and password properties.
                info.account = jsonAccount.account;
                info.password = jsonAccount.password;
                if ((info.account == null) || (info.password == null))
                {
                    log("no account password info");
                    return info;
                }



                // The port body is read as an array of objects with name and value. The names
                // https, remote and undeploy map to client, desktop and undeploy ports. Other
                // names are ignored, and a repeated name keeps its last value.
                for (int i = 0; i < jsonAgent.Count; i++)
                {
                    String strProtocol = jsonAgent[i].name;
                    if (strProtocol.CompareTo("https") == 0)
                    {//客戶端接收伺服器推送
                        info.portClient = jsonAgent[i].value;
                    }
                    else if (strProtocol.CompareTo("remote") == 0)
                    {//被桌面程式控制
                        info.portDesktop = jsonAgent[i].value;
                    }
                    else if (strProtocol.CompareTo("undeploy") == 0)
                    {//解除部署
                        info.portUnDeploy = jsonAgent[i].value;
                    }
                }


                // All three ports are required; a missing one returns with result still false.
                if ((info.portClient == null) || (info.portDesktop == null) || (info.portUnDeploy == null))
                {
                    return info;
                }
                info.serverIP = inputServerIp;
                info.portServer = serverport.ToString();

                // result becomes true only after every check passes. Parse or type errors land in
                // the catch below, are logged, and leave it false.
                info.result = true;

            }
            catch (Exception ex)
            {
                if (ex != null)
                {
                    log(ex.Message);
                }
            }
            return info;


        }
    }
}
