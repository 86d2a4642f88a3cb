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
        private logs mlog = new logs("ServerConnectCheck", true);
        String m_TitleName = "";
        int m_ServerPort;
        string m_ServiceIp;
        string m_DeviceIp;
        String m_Version = "";
        Boolean mTest = false;
        Boolean mDown = false;
        wait_circle mWaitCircle;
        AproShare mRalsaniaDownalod;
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
            mBindingAttr.GetScaleResize().setControl(ResizePanel);
            if (mTest)
            {
                editSeverip.firstBox.Text = "192";
                editSeverip.secondBox.Text = "168";
                editSeverip.thirdBox.Text = "1";
                editSeverip.fourthBox.Text = "2";
            }
            editSeverport.Text = "10632";
        }
        private void onLoaded(object sender, RoutedEventArgs e)
        {
        }
        string getServerRes(String ip, int port, int timeout)
        {
            HttpWebRequest con = (HttpWebRequest)WebRequest.Create(ip);
            con.Timeout = timeout;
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
                if (e.Status == WebExceptionStatus.Timeout || e.Status == WebExceptionStatus.ConnectFailure)
                {
                    log("dont connect server =" + e.Message);
                }
            }
            finally
            {
                if (st != null)
                {
                    st.Close();
                }
            }
            return res;
        }
        void showErrorDialog(String msg)
        {
            
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageConfirm res2 = new MessageConfirm(msg);
                res2.Owner = this;
                Opacity = 0.5;
                res2.ShowDialog();
                Opacity = 1.0;
            }));
        }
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
            String resJson1 = getServerRes(urlConsole, m_ServerPort, 30000);
            if (resJson1.Length == 0)
            {
                log("dont get console ini");
                closeWaitUi();
                showErrorDialog("Failed to connect to the Server.");
                return;
            }
            String resJson2 = getServerRes(urlAgent, m_ServerPort, 30000);
            if (resJson2.Length == 0)
            {
                log("dont get agent ini");
                closeWaitUi();
                showErrorDialog("Failed to connect to the Server.");
                return;
            }
            String resJson3 = getServerRes(defaultAccont, m_ServerPort, 30000);
            if (resJson3.Length == 0)
            {
                log("dont get defailt account ");
                closeWaitUi();
                showErrorDialog("Failed to connect to the Server.");
                return;
            }
            dynamic data1 = null;
            dynamic data2 = null;
            dynamic data3 = null;
            try
            {
                data1 = Newtonsoft.Json.JsonConvert.DeserializeObject(resJson1);
                data2 = Newtonsoft.Json.JsonConvert.DeserializeObject(resJson2);
                data3 = Newtonsoft.Json.JsonConvert.DeserializeObject(resJson3);
                String maneulPort= data1["ManualDeploy"];
                String portAuto = data1["AutoDeploy"];
                String accont = data3.account;
                String password = data3.password;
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
                int i2 = 0;
                while (i2 < data2.Count)
                {
                    var tmp = data2[i2].name;
                    String name = tmp;
                    if (name.CompareTo("https") == 0)
                    {
                        portClient = data2[i2].value;
                    }
                    else if (name.CompareTo("remote") == 0)
                    {
                        portDesktop = data2[i2].value;
                    }
                    else if (name.CompareTo("undeploy") == 0)
                    {
                        portUndeploy = data2[i2].value;
                    }
                    i2++;
                }
                if (portClient == null || portDesktop == null || portUndeploy == null)
                {
                    closeWaitUi();
                    showErrorDialog("server port data errror,please check version");
                    return;
                }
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
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainWindow b=new MainWindow();
                    b.mAccount = accont;
                    b.mPassword = password;
                    b.mPortManuel = maneulPort;
                    b.mPortAuto = portAuto;
                    b.mPortClient = portClient;
                    b.mPortDesktop = portDesktop;
                    b.mPortUndeploy = portUndeploy;
                    b.mTitleName = m_TitleName;
                    b.mServerIp = m_ServiceIp;
                    b.mPortServer = m_ServerPort;
                    b.mDeviceIp = m_DeviceIp;
                    b.Show();
                }));
                isSuceess= true;
            }
            catch (Exception exc)
            {
                closeWaitUi();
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
            closeWaitUi();
            if (isSuceess)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    mConnectServerSucess = true;
                    Close();

                }));

            }
        }
        private void click_server_check(object sender, EventArgs e)
        {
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
            Thread t=new Thread(onConnectToServer);
            t.Start();
            mWaitCircle = new wait_circle();
            mWaitCircle.ShowDialog();
        }
        public void log(String msg)
        {
            Trace.WriteLine(msg);
            mlog.log(msg);
        }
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
