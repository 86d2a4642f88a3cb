/*
 * Drives one deployment run through a local relay process and shows its progress in a dialog. When
 * the window loads, a worker thread finds or starts the relay, connects to its named pipe and
 * sends the public connection settings one at a time, waiting for an "OK" line after each. It then
 * reads a key check reply and a server check reply, and loops over JSON lines keyed by "mode",
 * acknowledging each one with "OK". The caller must fill the public fields before the window
 * loads, and reads mSuccess, mErrorMsg and mDB_CODE once it closes. sendClose sets mSendClose so
 * that onClosing skips the confirmation prompt. A user-confirmed close shuts the pipe, which ends
 * the worker's blocking read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WpfStyleableWindow.StyleableWindow;
using NorneNia.Util;
using static WpfStyleableWindow.StyleableWindow.WindowsMagicPort;

namespace NorneNia
{
    /// <summary>
    /// DownLoadProgress.xaml 的互動邏輯
    /// </summary>
    public partial class DownLoadProgress : Window
    {
        /// <summary>
        /// Pipe to the relay, set by pipeConnect. Writer and reader wrap this same stream, so every
        /// request and its reply share one channel.
        /// </summary>
        private NamedPipeClientStream mPipeClient = null;
        private StreamWriter mWriter = null;
        private StreamReader mReader = null;
        private WinBindingAttr mBindingAttr = null;

        /// <summary>
        /// Connection settings that onRemoteUpdate sends in a fixed order. They must be set before
        /// the window loads, because the worker thread reads them.
        /// </summary>
        public string mServerIp = null;
        public int mServerPort = 0;
        public string mPortClient = null;
        public string mPortDesktop = null;       
        public string mPortUndeploy = null;
        public string mPortManuel = null;
        public string mPortAuto = null;
        public string mClientIp = null;
        public string mAccount = null;
        public string mPassword = null;        
        /// <summary>
        /// Last error seen. It holds "ui_cancel" after a user cancel and stays null on an
        /// undisturbed run.
        /// </summary>
        public string mErrorMsg = null;

        /// <summary>
        /// Relay process, either found already running or started by runRealy. closeRelay waits for
        /// it and may kill it.
        /// </summary>
        private Process mRealyProcess = null;

        public LogsSpace.logs mlog = null;

        /// <summary>
        /// Set before any close the code starts itself, so onClosing closes the pipe without asking
        /// the user.
        /// </summary>
        public bool mSendClose = false;
        /// <summary>
        /// True once any deployresult message reports errorcode "0".
        /// </summary>
        public bool mSuccess = false;
        private IntPtr mhSelectEvent = IntPtr.Zero;
        /// <summary>
        /// Stays -1 unless a db_insert message arrives, which stores its parsed code here.
        /// </summary>
        public int mDB_CODE = -1;

        void initCustomAttr(string titlename)
        {
            // The binding object becomes the DataContext, so the window's bindings read the title
            // and colours from it. The resize helper needs ResizePanel, which exists only after
            // InitializeComponent.
            mBindingAttr = new WinBindingAttr(this, true, true, false, false, true);
            DataContext = mBindingAttr;
            mBindingAttr.GetScaleResize().setControl(ResizePanel);

            mBindingAttr.TitleName = titlename;


            mBindingAttr.setTitleBKRgb(244, 244, 244);
        }
        private bool pipeConnect()
        {
            bool bsuccess = true;
            // Connects to a pipe on the local machine. Connect waits up to ten seconds for the
            // server and throws when it is not there.
            mPipeClient = new NamedPipeClientStream("RalsaniaUserDelpoyPipeServer");
            try
            {
                log("before log");
                mPipeClient.Connect(10 * 1000);
                log("after log");
                mWriter = new StreamWriter(mPipeClient);
                mReader = new StreamReader(mPipeClient);
            }
            catch (System.Exception e)
            {
                mPipeClient = null;
                String msg = e.Message;
                // A failed connect closes the window through sendClose, which also waits for or
                // kills the relay.
                setErrorClose("system pipe connect fail");
                bsuccess = false;
            }

            return bsuccess;
        }

        public DownLoadProgress(string titlename)
        {
            // A null or empty title falls back to a fixed placeholder.
            if (titlename == null || titlename.Length == 0)
            {
                titlename = "Waiting ...";
            }
            InitializeComponent();
            initCustomAttr(titlename);
            ValroTec.Util.MultiLang.SetLanguageDictionary(this, "en-Us");
            // The resource indexer returns null for a key it cannot find, and the label then shows
            // no text.
            downLoadLabel.Text = (string)this.Resources["DEPLOY_DEPLOYING_DEVICE_TITLE"];
        }

        public bool writePipe(string msg, string key)
        {
            // For the password only the key is logged, so the secret never reaches the trace or
            // the log file.
            if (key.CompareTo("password") == 0)
            {
                log("writePipe " + key);
            }
            else
            {
                log("writePipe " + key + "," + msg);
            }
            char[] chars = new char[512];

            string recvstr = null;
            try
            {
                // The value goes out with no line terminator, while the reply is read as a whole
                // line.
                mWriter.Write(msg);
                mWriter.Flush();
                log("ReadLine " + key);
                // ReadLine has no timeout and blocks this worker thread until a line arrives. A
                // null return, or an exception, means the pipe was closed.
                recvstr = mReader.ReadLine();
            }
            catch (System.Exception e)
            {
                log("writePipe exception " + e.Message);
            }
            // A closed pipe, a failed read and an empty line all count as a lost connection.
            if (recvstr == null || recvstr.Length == 0)
            {
                log("read line fail," + key);
                mErrorMsg = "pipe connect fail";
                return false;
            }
            if (recvstr.CompareTo("OK") != 0)
            {
                // The relay rejected this setting; its reply is the error.
                mErrorMsg = recvstr;
            }
            // Only an exact "OK" counts as success. Case and surrounding spaces matter.
            return recvstr.CompareTo("OK") == 0 ? true : false;
        }
        /// <summary>
        /// Reads the relay's key check reply and sends "OK" whatever that reply says. It returns
        /// the raw line, or "pipe connect fail" on an exception. If the pipe closed cleanly it can
        /// return null.
        /// </summary>
        public string checkKeyResult()
        {

            string recvstr;
            try
            {
                recvstr = mReader.ReadLine();
                if (!sendOK())
                {
                    log("checkKeyResult ReadLine  fail ");
                }
            }
            catch (IOException e)
            {
                log("getPipe ip exception " + e.Message);
                mErrorMsg = "pipe connect fail";
                return "pipe connect fail";
            }
            catch (System.Exception e)
            {
                log(" getPipe exception " + e.Message);
                mErrorMsg = "pipe connect fail";
                return "pipe connect fail";
            }
            return recvstr;
        }

        /// <summary>
        /// Sends one command and returns the reply line. Any write failure, read failure or empty
        /// reply comes back as the text "pipe connect fail", and mErrorMsg is set to match.
        /// </summary>
        public string getPipe(string msg)
        {
            log("writePipe " + msg);
            char[] chars = new char[512];
            string recvstr;
            try
            {
                mWriter.Write(msg);
                mWriter.Flush();
            }
            catch (IOException e)
            {
                log("getPipe ip exception " + e.Message);
                mErrorMsg = "pipe connect fail";
                return "pipe connect fail";
            }
            catch (System.Exception e)
            {
                log(" getPipe exception " + e.Message);
                mErrorMsg = "pipe connect fail";
                return "pipe connect fail";
            }
            log("ReadLine msg" + msg);
            try
            {
                recvstr = mReader.ReadLine();
            }
            catch (System.Exception e)
            {
                log("getPipe read exception " + e.Message);
                recvstr = null;
            }
            if (recvstr == null || recvstr.Length == 0)
            {
                log("read pipe fail");
                mErrorMsg = "pipe connect fail";
                return "pipe connect fail";
            }
            return recvstr;
        }

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            // The thread is a foreground thread by default, so the process stays alive until
            // onRemoteUpdate returns. Running it off the UI thread keeps the window responsive
            // during the blocking pipe reads.
            Thread newThread = new Thread(onRemoteUpdate);
            newThread.Start();            
        }

        private void setErrorClose(string msg)
        {
            // The message is stored before closing, so the caller sees it once the window is gone.
            mErrorMsg = msg;
            sendClose();
        }

        public void closeRelay()
        {
            if (mRealyProcess == null)
            {
                return;
            }
            try
            {
                // Waits up to five seconds on the calling thread for the relay to exit, and kills
                // it only if it is still running. An exited relay leaves mRealyProcess set.
                if (!mRealyProcess.WaitForExit(5000))
                {
                    log("kill realy process");
                    mRealyProcess.Kill();
                    mRealyProcess = null;
                }
            }
            catch (System.Exception e)
            {
                log("kill process leave " + e.Message);
            }
        }
        public void sendClose()
        {
            // The flag must be set before Close runs, so onClosing treats this close as intended.
            mSendClose = true;
            closeRelay();
            // The caller is usually the worker thread, so the close is queued on the window's
            // dispatcher rather than run directly.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Close();
            }));
        }

        /// <summary>
        /// Acknowledges one relay message. A failed write stores the exception text, closes the
        /// window and returns false so the caller stops reading.
        /// </summary>
        private bool sendOK()
        {
            try
            {
                mWriter.Write("OK");
                mWriter.Flush();
            }
            catch (Exception e)
            {
                log("write pipe OK fail");
                mErrorMsg = "reciver report fail" + e.ToString();
                sendClose();
                return false;
            }
            return true;
        }
        private void onRemoteRelay()
        {
        }
        private void runRealy()
        {
            AproShare.getRelayFolder();
            String relaypath = AproShare.getRelayPath();
            ProcessStartInfo start = new ProcessStartInfo();
            start.WindowStyle = ProcessWindowStyle.Hidden;

            start.FileName = relaypath;
            start.Arguments = " -uiInstall -logAnthorFile _manuel_ui ";
            // An already running relay whose executable path matches exactly is reused. A relay is
            // started hidden only when no such process is found.
            Process[] processes = Process.GetProcessesByName("RemoteRelayControl");
            for (int idx = 0; idx < processes.Length; idx++)
            {
                try
                {
                    if (processes[idx].MainModule.FileName.CompareTo(relaypath) == 0)
                    {
                        mRealyProcess = processes[idx];
                        break;
                    }
                }
                catch (System.Exception e)
                {
                    // A relay of another user cannot be read and is not reused.
                    log("relay process " + e.Message);
                }
            }
            if (mRealyProcess == null)
            {
                // The arguments are fixed and do not depend on the settings fields.
                mRealyProcess = Process.Start(start);
            }
        }
        private void onRemoteUpdate()
        {
            // The relay must be running before pipeConnect, or the ten-second connect wait can run
            // out.
            runRealy();
            dynamic message = null;
            bool success = pipeConnect();
            if (!success)
            {
                return;
            }
            // The settings go out in this fixed order, and each write waits for one reply line
            // before the next is sent. Reordering or adding fields changes what the other end of
            // the pipe receives at each step. The first setting that fails ends the session.
            string sport = Convert.ToString(mServerPort);
            bool written = writePipe(mServerIp, "server ip")
                && writePipe(sport, "server port")
                && writePipe(mClientIp, "client ip")
                && writePipe(mPortClient, "port client")
                && writePipe(mAccount, "account")
                && writePipe(mPassword, "password")
                && writePipe(mPortDesktop, "desktop port")
                && writePipe(mPortUndeploy, "undeploy port")
                && writePipe(mPortAuto, "auto port")
                && writePipe(mPortManuel, "manuel port");
            if (!written)
            {
                // writePipe has already put the relay's reply, or "pipe connect fail", into
                // mErrorMsg.
                setErrorClose(mErrorMsg);
                return;
            }
            log("onRemoteUpdate");                       
            string key_check = checkKeyResult();
            // A non-OK reply is read as JSON. For example, {"status":"2","msg":"expired"} becomes
            // "expired[2]". If it is not JSON, the raw text is shown, and a null reply makes the
            // deserializer throw, which gives "pipe connect fail".
            if (key_check != "OK")
            {
                log("checkKeyResult fail");
                string msg;
                try
                {
                    dynamic key_result = JsonConvert.DeserializeObject(key_check);
                    string status = key_result["status"];
                    msg = key_result["msg"];
                    msg = msg + "[" + status + "]";
                }
                catch (Exception)
                {
                    log("parse key result fail");
                    msg = key_check == null ? "pipe connect fail" : key_check;
                }
                setErrorClose(msg);
                return;
            }
            // Asks the relay whether the server is running. Anything but "OK" ends the session,
            // using the msg of a JSON reply or else the raw reply text.
            string recvstr = getPipe("checkserverrun");
            if (recvstr.CompareTo("OK") != 0)
            {
                try
                {
                    dynamic run_result = JsonConvert.DeserializeObject(recvstr);
                    string status = run_result["status"];
                    string msg = run_result["msg"];
                   
                    setErrorClose(msg);
                    return;
                } catch (Exception)
                {
                    log("parse custom json fail");
                }
                if (recvstr.Length == 0)
                {
                    recvstr = "check local server fail";
                }
                setErrorClose(recvstr);
                return;                
            }
            else
            {
                log("finish init event checkserverrun " + recvstr);
                bool hassuccess = false;
                while (true)
                {
                    log("before read pipe");
                    string line = null;
                    try
                    {
                        line = mReader.ReadLine();
                    }
                    catch (System.Exception e)
                    {
                        // The pipe was closed under this read, e.g. when the user closed the
                        // window; it ends the loop below like a closed pipe.
                        log("read pipe exception " + e.Message);
                    }
                    log("after read pipe" + line);
                    if (line == null || line.Length == 0)
                    {
                        log("loop read pipe fail");
                        if (mErrorMsg == null)
                        {
                            mErrorMsg = "The remote connection is interrupted, please re-deploy again";
                        }
                        sendClose();
                        return;
                    }
                    try
                    {
                        message = JsonConvert.DeserializeObject(line);
                    }
                    catch (System.Exception e)
                    {
                        log("json DeserializeObject Exception" + e.Message);
                        mErrorMsg = e.ToString();
                        sendClose();
                        return;
                    }
                    // Every message except connect, db_insert and key_check is acknowledged with
                    // "OK" before the next one is read. A mode not handled here gets no
                    // acknowledgement, and the loop simply reads again.
                    string mode = message["mode"];

                    if (mode.Equals("bar"))
                    {
                        string report = message["report"];
                        log("parse json repot = " + report);
                        double prec = 0;
                        try
                        {
                            // The report is a fraction scaled to percent. For example, "0.42"
                            // gives 42, and text that cannot be parsed gives 0.
                            prec = GlobalApi.UtilApi.GetDouble(report, 0) * 100;
                        }
                        catch (Exception e)
                        {
                            log("GetDouble " + e.Message);
                            prec = 0;
                        }
                        // Progress is set through the dispatcher, because WPF controls may only be
                        // touched on the UI thread.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            progress_download.Value = prec;
                        }));
                        if (!sendOK())
                        {
                            log("send ok fail");
                            return;
                        }                        
                    }
                    else if (mode.Equals("deployresult"))
                    {
                        string agentidx = message["idx"];
                        string errorcode = message["errorcode"];
                        string errormsg = "";
                        // Each failed result overwrites mErrorMsg, so only the last failure's
                        // message is kept. A single success is enough to mark the run successful.
                        if (!errorcode.Equals("0"))
                        {
                            errormsg = message["errormsg"];
                            mErrorMsg = errormsg;                           
                        }
                        else
                        {
                            mSuccess = true;
                            hassuccess = true;
                        }
                        if (!sendOK())
                        {
                            return;
                        }
                    }
                    else if (mode.Equals("deployfinish"))
                    {
                        if (!sendOK())
                        {
                            return;
                        }
                        // When at least one result succeeded, the loop keeps reading until the
                        // relay sends a closing message or the pipe ends.
                        if (!hassuccess)
                        {
                            //没有一个成功 ， 如果有一个成功 再发一个close 消息不符合服务端的要求 ， 只要有一个成功 不会由UserDeploy 
                            //发送10 .... 消息 ， 所以不会走到这里
                            sendClose();
                            return;
                        }                        
                    }
                    else if (mode.Equals("connect"))
                    {
                        mErrorMsg = (string)message["msg"];
                        sendClose();
                        return;
                    }
                    else if (mode.Equals("db_insert"))
                    {                        
                        string code = message["code"];
                        // The code is stored even when it is zero. Only a non-zero code records
                        // the message as an error, and either way the window closes.
                        mDB_CODE = Int32.Parse(code);
                        if (!code.Equals("0"))
                        {
                            mErrorMsg = (string)message["msg"];
                        }
                        sendClose();
                        return;
                    }
                    else if (mode.Equals("key_check"))
                    {
                        // Leaving the loop with key_check means message still holds this
                        // one, and its code and msg are read below.
                        break;
                    }
                }
                string key_code = message["code"];
                mErrorMsg = (string)message["msg"];
                // The window closes whatever code the key_check message carries.
                sendClose();
            }
            return;
        }

        /// <summary>
        /// Every line goes to Trace, and also to mlog when the caller has set one.
        /// </summary>
        public void log(string msg)
        {
            Trace.WriteLine(msg);
            if (mlog != null)
            {
                mlog.log(msg);
            }
        }

        private void onClosing(object sender, CancelEventArgs e)
        {
            // A close the code started itself only releases the pipe. sendClose has already dealt
            // with the relay.
            if (mSendClose)
            {
                if (mPipeClient != null)
                {
                    mPipeClient.Close();
                }
                return;
            }
            // A close by the user must be confirmed. Answering No cancels the close and the
            // deployment continues.
            MessageBoxResult dlgRslt = MessageBox.Show("Do you want to close this window?", "Confirmation",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (dlgRslt == MessageBoxResult.Yes)
            {
                log("user cancel ui");
                e.Cancel = false;
                mErrorMsg = "ui_cancel";
                if (mPipeClient != null)
                {
                    // Closing the pipe makes the worker's blocking ReadLine fail, which ends its
                    // loop. closeRelay can then block the UI thread for up to five seconds.
                    mPipeClient.Close();
                }
                closeRelay();
            }
            else
            {
                e.Cancel = true;
            }
        }
    }
}
