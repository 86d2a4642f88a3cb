/*
 * Copies the connection details from the public fields into the title and a status line, and hands
 * them to a modal DownLoadProgress when Deploy is clicked. Those fields must be set before the
 * window is shown, because onLoaded and click_deploy read them and nothing here checks them. A
 * successful deploy ends the application with EXIT_UI_SUCCESS, and any other close ends it with
 * EXIT_UI_CANCEL.
 */
using System;
using System.ComponentModel;
using System.Windows;
using NorneNia.Util;
using WpfStyleableWindow.StyleableWindow;

namespace NorneNia
{
    /// <summary>
    /// Shows the console server that ServerConnectCheck reached; Deploy runs DownLoadProgress with
    /// what the server answered.
    /// </summary>
    public partial class MainWindow : Window
    {
        public string mAccount;
        public string mPassword;
        public string mPortManuel;
        public string mPortAuto;
        public string mPortClient;
        public string mPortDesktop;
        public string mPortUndeploy;
        public string mTitleName;
        public string mServerIp;
        public int mPortServer;
        public string mDeviceIp;
        /// <summary>
        /// Set before Shutdown on success so that onClosing does not ask for the cancel exit code
        /// for this window.
        /// </summary>
        private bool mSuccess = false;
        private WinBindingAttr mBindingAttr;
        private LogsSpace.logs mlog = new LogsSpace.logs("MainWindow", true);

        public MainWindow()
        {
            InitializeComponent();
            // With canMinimize true and canResize false, WinBindingAttr sets
            // ResizeMode.CanMinimize, so the window cannot be resized or maximized.
            mBindingAttr = new WinBindingAttr(this, true, true, false, false, true);
            DataContext = mBindingAttr;
            // ScaleResize scales ResizePanel only while SizeToContent is Manual.
            mBindingAttr.GetScaleResize().setControl(ResizePanel);
            mBindingAttr.setTitleBKRgb(244, 244, 244);
        }

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            mBindingAttr.TitleName = mTitleName;
            // For example, mServerIp "S", mPortServer 443 and mDeviceIp "D" give "Server S:443,
            // this device D".
            text_server.Text = "Server " + mServerIp + ":" + mPortServer + ", this device " + mDeviceIp;
        }

        private void click_deploy(object sender, RoutedEventArgs e)
        {
            DownLoadProgress progress = new DownLoadProgress(mTitleName);
            progress.mServerIp = mServerIp;
            progress.mServerPort = mPortServer;
            progress.mClientIp = mDeviceIp;
            progress.mPortClient = mPortClient;
            progress.mPortDesktop = mPortDesktop;
            progress.mPortUndeploy = mPortUndeploy;
            progress.mPortManuel = mPortManuel;
            progress.mPortAuto = mPortAuto;
            progress.mAccount = mAccount;
            progress.mPassword = mPassword;
            // The progress window writes to this window's log rather than opening its own.
            progress.mlog = mlog;
            progress.Owner = this;
            // ShowDialog blocks until the progress window closes, so mSuccess and mErrorMsg are
            // read only once it has finished.
            progress.ShowDialog();
            if (progress.mSuccess)
            {
                mSuccess = true;
                Application.Current.Shutdown(AproShare.EXIT_UI_SUCCESS);
                return;
            }
            // A null message or "ui_cancel" shows nothing; any other text is shown, and the window
            // stays open so the user can try again.
            if (progress.mErrorMsg != null && progress.mErrorMsg.CompareTo("ui_cancel") != 0)
            {
                MessageConfirm confirm = new MessageConfirm(progress.mErrorMsg);
                confirm.Owner = this;
                confirm.ShowDialog();
            }
        }

        private void onClosing(object sender, CancelEventArgs e)
        {
            if (!mSuccess)
            {
                Application.Current.Shutdown(AproShare.EXIT_UI_CANCEL);
            }
        }
    }
}
