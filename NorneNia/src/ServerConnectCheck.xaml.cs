/*
 * Collects a server IPv4 address and port, checks them, and then probes that server from a
 * background thread while a modal wait dialog blocks the UI. The worker makes three HTTPS GET
 * requests (settings, agent ports, default account), parses each JSON reply, and can optionally
 * fetch a relay through AproShare. On success it opens MainWindow with the collected values and
 * closes this window. UI work from the worker is posted through the Dispatcher. Closing this
 * window without a successful connect shuts the whole application down.
 */
using NorneNia.Util;
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using LogsSpace;
using NorneNia.GlobalApi;
using System.ComponentModel;
using System.Diagnostics;
using ManuelSetup.Util;
using WpfStyleableWindow;

namespace NorneNia
{
    public partial class ServerConnectCheck : Window
    {
        StyleableWindow.WinBindingAttr mBindingAttr;
        /// <summary>
        /// Shared by log() and the AproShare instance, so both write to the same
        /// "ServerConnectCheck" log.
        /// </summary>
        private logs mlog = new logs("ServerConnectCheck", true);
        String m_TitleName = "";
        /// <summary>
        /// Set on the UI thread by click_server_check before the worker thread starts, and only
        /// read by the worker after that.
        /// </summary>
        int m_ServerPort;
        string m_ServiceIp;
        string m_DeviceIp;
        String m_Version = "";
        Boolean mTest = false;
        /// <summary>
        /// When true, a relay download via downloadRelay runs after all three server replies have
        /// been validated.
        /// </summary>
        Boolean mDown = false;
        wait_circle mWaitCircle;
        AproShare mRalsaniaDownalod;
        /// <summary>
        /// Set only on the UI thread, just before Close(), so that onClosing can tell a successful
        /// handoff apart from a cancel.
        /// </summary>
        bool mConnectServerSucess = false;
        public ServerConnectCheck(String titleName, bool isdown, String version)
        {
            mRalsaniaDownalod = new AproShare(mlog);
            mDown = isdown;
            m_Version = version;
            m_TitleName = titleName;
            mBindingAttr = new StyleableWindow.WinBindingAttr(this, true, true, false, false, true);
            DataContext = mBindingAttr;
            mBindingAttr.TitleName = m_TitleName;
            mBindingAttr.setTitleBKRgb(244, 244, 244);
            InitializeComponent();
            // Must follow InitializeComponent, because ResizePanel is created by the XAML load.
            mBindingAttr.GetScaleResize().setControl(ResizePanel);
            if (mTest)
            {
                editSeverip.firstBox.Text = "192";
                editSeverip.secondBox.Text = "168";
                editSeverip.thirdBox.Text = "1";
                editSeverip.fourthBox.Text = "2";
            }
            // Prefills the default port, so the user only has to type the address.
            editSeverport.Text = "10632";
        }
        private void onLoaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Here ip is a full URL, passed straight to WebRequest.Create, and timeout is in
        /// milliseconds (30000 = 30 s). The result is the whole response body, or "" if a
        /// WebException occurs. Callers treat "" as failure. Exceptions other than WebException
        /// propagate to the caller.
        /// </summary>
        string getServerRes(String ip, int port, int timeout)
        {
            HttpWebRequest con = (HttpWebRequest)WebRequest.Create(ip);
            con.Timeout = timeout;
            // The same token header is sent on each of the three requests.
            con.Headers.Add("Authorization", AproSec.getSecToken());
            con.ServerCertificateValidationCallback = (a, b, c, d) => { return true; };
            String res = "";
            StreamReader st = null;
            try
            {
                st = new StreamReader(((HttpWebResponse)con.GetResponse()).GetResponseStream());
                res = st.ReadToEnd();
                st.Close();
                st = null;
            }
            catch (WebException e)
            {
                // Only timeouts and refused or failed connections are logged. Other WebException
                // statuses, such as HTTP error codes, still return "" but leave no log line.
                if (e.Status == WebExceptionStatus.Timeout || e.Status == WebExceptionStatus.ConnectFailure)
                {
                    log("dont connect server =" + e.Message);
                }
            }
            finally
            {
                // Reached with a non-null reader only if ReadToEnd threw. On success st was nulled
                // after Close, so it is not closed twice.
                if (st != null)
                {
                    st.Close();
                }
            }
            return res;
        }
        /// <summary>
        /// Posted to the Dispatcher because the worker thread calls it. The window is dimmed to 0.5
        /// opacity while the modal message is open and restored afterwards.
        /// </summary>
        void showErrorDialog(String msg)
        {
            
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageConfirm confirm = new MessageConfirm(msg);
                confirm.Owner = this;
                Opacity = 0.5;
                confirm.ShowDialog();
                Opacity = 1.0;
            }));
        }
        /// <summary>
        /// Worker requests are queued and cannot run until click_server_check reaches
        /// mWaitCircle.ShowDialog() and its nested message loop. By then mWaitCircle has already
        /// been assigned for this attempt.
        /// </summary>
        void closeWaitUi()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (mWaitCircle != null)
                {
                    mWaitCircle.Close();
                }
            }));
        }
        void onConnectToServer()
        {
            bool isSuceess=false;
            String urlConsole = "https://" + m_ServiceIp + ":" + m_ServerPort + "/setting";
            String urlAgent = "https://" + m_ServiceIp + ":" + m_ServerPort + "/apro/port";
            String defaultAccont = "https://" + m_ServiceIp + ":" + m_ServerPort + "/apro/account";
            String resConsole = getServerRes(urlConsole, m_ServerPort, 30000);
            if (resConsole.Length == 0)
            {
                log("dont get console ini");
                closeWaitUi();
                showErrorDialog("Failed to connect to the Server.");
                return;
            }
            String resAgent = getServerRes(urlAgent, m_ServerPort, 30000);
            if (resAgent.Length == 0)
            {
                log("dont get agent ini");
                closeWaitUi();
                showErrorDialog("Failed to connect to the Server.");
                return;
            }
            String resAccount = getServerRes(defaultAccont, m_ServerPort, 30000);
            if (resAccount.Length == 0)
            {
                log("dont get defailt account ");
                closeWaitUi();
                showErrorDialog("Failed to connect to the Server.");
                return;
            }
            // Replies are parsed as dynamic JSON. A key that is absent comes back as null and is
            // caught by the checks below. A body that is not JSON, or has the wrong shape, throws
            // and ends up in the catch block.
            dynamic jsonConsole = null;
            dynamic jsonAgent = null;
            dynamic jsonAccount = null;
            try
            {
                jsonConsole = Newtonsoft.Json.JsonConvert.DeserializeObject(resConsole);
                jsonAgent = Newtonsoft.Json.JsonConvert.DeserializeObject(resAgent);
                jsonAccount = Newtonsoft.Json.JsonConvert.DeserializeObject(resAccount);
                String maneulPort= jsonConsole["ManualDeploy"];
                String portAuto = jsonConsole["AutoDeploy"];
                String accont = jsonAccount.account;
                String password = jsonAccount.password;
                String portClient = null;
                String portDesktop = null;
                String portUndeploy = null;
                if (maneulPort == null || portAuto == null)
                {
                    closeWaitUi();
                    showErrorDialog("client auto or manuel deploy data errror,please check version");
                    return;
                }
                if (accont == null || password == null)
                {
                    closeWaitUi();
                    showErrorDialog("server account data errror,please check version");
                    return;
                }
                // The agent reply must be an array of objects with name and value fields. Matching
                // is exact and case-sensitive, unknown names are ignored, and a later duplicate
                // name overwrites an earlier one.
                int i = 0;
                while (i < jsonAgent.Count)
                {
                    String name = jsonAgent[i].name;
                    if (name.CompareTo("https") == 0)
                    {
                        portClient = jsonAgent[i].value;
                    }
                    else if (name.CompareTo("remote") == 0)
                    {
                        portDesktop = jsonAgent[i].value;
                    }
                    else if (name.CompareTo("undeploy") == 0)
                    {
                        portUndeploy = jsonAgent[i].value;
                    }
                    i++;
                }
                if (portClient == null || portDesktop == null || portUndeploy == null)
                {
                    closeWaitUi();
                    showErrorDialog("server port data errror,please check version");
                    return;
                }
                // downloadRelay returns "" on success, or an error text that is shown to the user
                // as it stands.
                if (mDown)
                {
                    String resError = mRalsaniaDownalod.downloadRelay(m_ServiceIp, m_ServerPort, m_Version);
                    if (resError.Length > 0)
                    {
                        closeWaitUi();
                        showErrorDialog(resError);
                        return;
                    }
                }
                log("connect server sucess");
                m_DeviceIp = network.getDeviceIp(m_ServiceIp,m_ServerPort);
                // MainWindow must be created on the UI thread. Every value it needs is copied into
                // its fields before Show().
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainWindow mainWindow = new MainWindow();
                    mainWindow.mAccount = accont;
                    mainWindow.mPassword = password;
                    mainWindow.mPortManuel = maneulPort;
                    mainWindow.mPortAuto = portAuto;
                    mainWindow.mPortClient = portClient;
                    mainWindow.mPortDesktop = portDesktop;
                    mainWindow.mPortUndeploy = portUndeploy;
                    mainWindow.mTitleName = m_TitleName;
                    mainWindow.mServerIp = m_ServiceIp;
                    mainWindow.mPortServer = m_ServerPort;
                    mainWindow.mDeviceIp = m_DeviceIp;
                    mainWindow.Show();
                }));
                isSuceess= true;
            }
            catch (Exception exc)
            {
                closeWaitUi();
                // Normally the full exception text, including its stack trace, is shown to the
                // user.
                if (exc == null || exc.ToString().Length == 0)
                {
                    showErrorDialog("server data errror,please check version");
                }
                else
                {
                    showErrorDialog(exc.ToString());
                }
                return;
            }
            // Each failure path above closes the wait dialog itself before returning, so this call
            // covers only the success path.
            closeWaitUi();
            if (isSuceess)
            {
                // Posted after the MainWindow action at the same priority, so MainWindow is shown
                // first. The flag is set before Close() so onClosing does not shut down the
                // application.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    mConnectServerSucess = true;
                    Close();

                }));

            }
        }
        /// <summary>
        /// Each IP box is only checked for being non-empty. The port goes through several checks:
        /// any non-digit (for example "-1" or "80a") is rejected by the regex, "0" is rejected,
        /// "70000" fails the &gt;65535 test, and a digit string too long for int throws
        /// OverflowException, which shows the same message.
        /// </summary>
        private void click_server_check(object sender, EventArgs e)
        {
            // Cleared first, so an early return leaves no address from a previous attempt.
            m_ServiceIp = "";
            if(editSeverip.firstBox.Text.Length== 0 || editSeverip.secondBox.Text.Length == 0|| editSeverip.thirdBox.Text.Length == 0 || editSeverip.fourthBox.Text.Length == 0)
            {
                showErrorDialog("Please confirm that you have entered server ip field information.");
                return;
            }
            m_ServerPort = 0;
            if (editSeverport.Text.Length == 0)
            {
                showErrorDialog("Please confirm that you have entered server port field information.");
                return;
            }
            if (Regex.IsMatch(editSeverport.Text, @"[^0-9]"))
            {
                showErrorDialog("Please confirm that you have entered server port format.");
                return;
            }
            try
            {
                m_ServerPort = int.Parse(editSeverport.Text);
                if (m_ServerPort == 0)
                {
                    showErrorDialog("Please confirm that you have entered server port format.");
                    return;
                }
                if (m_ServerPort > 65535)
                {
                    showErrorDialog("Please confirm that the port exceeds 65535");
                    return;
                }
            }
            catch (FormatException)
            {
                showErrorDialog("Please confirm that you have entered server port format.");
                return;
            }
            catch (OverflowException)
            {
                showErrorDialog("Please confirm that the port exceeds 65535");
                return;
            }
            m_ServiceIp = editSeverip.firstBox.Text + "." + editSeverip.secondBox.Text + "." + editSeverip.thirdBox.Text + "." + editSeverip.fourthBox.Text;
            // The thread must start before ShowDialog, because ShowDialog blocks this handler
            // until the worker closes the wait dialog.
            Thread t=new Thread(onConnectToServer);
            t.Start();
            mWaitCircle = new wait_circle();
            mWaitCircle.ShowDialog();
        }
        public void log(String msg)
        {
            // Each message goes both to trace listeners and to the class log file.
            Trace.WriteLine(msg);
            mlog.log(msg);
        }
        /// <summary>
        /// Any close without a successful connect, including the user closing the window, exits the
        /// application with the AproShare.EXIT_UI_CANCEL code.
        /// </summary>
        void onClosing(object sender, CancelEventArgs e)
        {
            log(" onClosing = "+mConnectServerSucess.ToString()); 
            if (!mConnectServerSucess)
            {
                Application.Current.Shutdown(AproShare.EXIT_UI_CANCEL);
            }
        }
    }
}
