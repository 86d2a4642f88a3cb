/*
 * Runs IDE redirection (IDER) sessions against an Intel AMT device, mounting one CD image and one
 * floppy image from local paths. Program.Main hands control to a ManHandler, while each
 * StorageRedirection holds one target's address and credentials. A caller is expected to call
 * setPath, then start, which connects and tries the transport named by its flag and then the other
 * one. start replaces empty paths with placeholder images and then starts IDER. The live instance
 * is kept in mAmt, which isLive, querystatus, queryStatistics and stop all read; stop ends the
 * session, disposes the instance and clears mAmt.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using LogsSpace;
using System.IO;
using GeneralComponent;
using Intel.Manageability;
using Intel.Manageability.Redirection;
using Intel.Manageability.Exceptions;

namespace AmtComponent
{
    class Program
    {
        static void Main(string[] args)
        {
            // All work after startup runs inside ManHandler.Run; Main does nothing else.
            ManHandler server = new ManHandler();
            server.Run();
        }

        public static void log(string msg)
        {
            // Goes to Trace listeners, unlike StorageRedirection.log, which writes to the console
            // and to a logs object.
            Trace.WriteLine(msg);
        }


        internal enum StorageStatus
        {
            UNEXIST,
            EXIST_LIFE,
            EXIST_DIED
        }
    }


    /// <summary>
    /// One redirection target; mAmt is non-null only between a start that reached StartIDER and the
    /// next stop.
    /// </summary>
    class StorageRedirection
    {
        private ConnectionInfoEX mConnection;
        private IAMTInstance mAmt;
        private string mISOPath;
        private string mFloppyPath;
        private string mProcessDir;
        private string mISODefualtFile;
        private string mFloppyDefualtFile;
        /// <summary>
        /// Set when start substituted a placeholder for an empty ISO path; getIso then reports ""
        /// rather than the placeholder path.
        /// </summary>
        private bool mIsoNeedDelete;
        private bool mFloppyNeedDelete;
        /// <summary>
        /// True when either configured path is a bare drive root, which switches empty slots to the
        /// shared empty.iso/empty.img files instead of temporary copies.
        /// </summary>
        private bool mHasSlot;
        private bool mIsCanceling;
        private LogsSpace.logs mlog;
        private string mIp;
        private string mAccount;
        private string mPassword;
        private string mEmptyIso;
        private string mEmptyImg;
        /// <summary>
        /// Rebuilt on every initData call, so each connection attempt in start gets fresh port
        /// settings.
        /// </summary>
        private ConnectionInfoEX.TcpForwarder mForwarder;

        /// <summary>
        /// Only fixes the placeholder image paths under the process directory; no connection exists
        /// until start calls initData.
        /// </summary>
        public StorageRedirection(string ip, string account, string password, bool issecuriry, LogsSpace.logs logHandle)

        {
            mIp = ip;
            mAccount = account;
            mPassword = password;
            mProcessDir = Util.getProcessDir();
            mlog = logHandle;
            mISODefualtFile = mProcessDir + "\\DummyFile.iso";
            mFloppyDefualtFile = mProcessDir + "\\DummyFile.img";
            mEmptyIso = mProcessDir + "\\empty.iso";
            mEmptyImg = mProcessDir + "\\empty.img";
            log("StorageRedirection init forward");
        }


        /// <summary>
        /// With the secure flag, ports 16993/16995 are used; without it, 16992/16994. The forwarder
        /// takes its host from the ip argument and the connection takes it from mIp, and start
        /// passes mIp, so the two match.
        /// </summary>
        public void initData(string ip, string account, string password, bool issecuriry)
        {
            mForwarder = new ConnectionInfoEX.TcpForwarder();
            mForwarder.Host = ip;
            if (issecuriry)
            {
                mForwarder.RedirectPort = 16995;
                mForwarder.MainPort = 16993;
            }
            else
            {
                mForwarder.RedirectPort = 16994;
                mForwarder.MainPort = 16992;
            }
            mConnection = new ConnectionInfoEX(mIp, mAccount, mPassword, issecuriry, string.Empty, ConnectionInfoEX.AuthMethod.DIGEST, null, null, mForwarder, false);
        }


        public string getIP()
        {

            return mIp;

        }



        /// <summary>
        /// A ManageabilityException from stopping IDER becomes the return text. The instance is
        /// still disposed and mAmt cleared, so isLive reports false afterwards.
        /// </summary>
        public string stop()
        {
            string ret = "OK";
            try
            {
                mAmt.RedirectionIDER.StopIDER();
                mAmt.RedirectionIDER.Dispose();
            }
            catch (ManageabilityException ex)
            {
                ret = ex.Message;
            }
            mAmt.Dispose();
            mAmt = null;

            return ret;

        }


        /// <summary>
        /// Example: "D:\" has length 3 with ':' at index 1, giving true; "D:" and "C:\a.iso" give
        /// false, as do null and "".
        /// </summary>
        private bool isHasSlot(string path)
        {
            if ((path == null) || (path.Length == 0))
            {
                return false;
            }
            if ((path.Length == 3) && (path[1] == ':'))
            {
                return true;
            }
            return false;
        }



        public void setPath(string fileIder, string floppy)
        {


            mISOPath = fileIder;
            mFloppyPath = floppy;

            // Either path being a drive root is enough to affect how both empty slots are filled
            // in start.
            mHasSlot = isHasSlot(mISOPath) || isHasSlot(mFloppyPath);

        }

        public string querystatus()
        {

            return mAmt.RedirectionIDER.CurrentSessionState.ToString();
        }


        public string getIso()
        {

            if (mIsoNeedDelete == true)
            {
                return "";
            }
            return mISOPath;

        }

        /// <summary>
        /// Same rule as getIso, for the floppy slot.
        /// </summary>
        public string getImg()
        {
            if (mFloppyNeedDelete == true)
            {
                return "";
            }
            return mFloppyPath;

        }

        /// <summary>
        /// Any exception while reading the session state counts as not live.
        /// </summary>
        public bool isLive()
        {
            if (mAmt == null)
            {
                return false;
            }
            try
            {
                if (mAmt.RedirectionIDER.CurrentSessionState == IDERState.StateConnected)
                {
                    return true;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }


        public bool getCanceling()
        {
            return this.mIsCanceling;
        }

        public void setCanceling(bool value)
        {
            this.mIsCanceling = value;
        }



        /// <summary>
        /// Returns null both when there is no instance and when the statistics call throws, so
        /// callers cannot tell the two apart.
        /// </summary>
        public IDERStatistics queryStatistics()
        {
            if (mAmt == null)
            {
                return null;
            }
            try
            {
                return mAmt.RedirectionIDER.GetStatistics();
            }
            catch (Exception)
            {

            }
            return null;

        }

        /// <summary>
        /// Returns "" when the path exists as a file or a directory. Otherwise the message is
        /// chosen by extension, ignoring case: "a.ISO" gives "File does not exist", while a missing
        /// "a.img" gives "Folder does not exist".
        /// </summary>
        private string checkFileExist(string path)
        {
            if ((File.Exists(path) == false) && (Directory.Exists(path) == false))
            {
                if( Path.GetExtension(path).ToLower().CompareTo(".iso")==0)
                {
                    return "File does not exist =>" + path;
                }
                else
                {
                    return "Folder does not exist =>" + path;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns "OK" on success, otherwise the text of the first failure.
        /// </summary>
        public string start(bool isTlsPriority)
        {
            log("StorageRedirection start forward");

            IAMTInstance tmpAmt;
            try
            {
                initData(mIp, mAccount, mPassword, isTlsPriority);
                tmpAmt = AMTInstanceFactory.CreateEX(mConnection);
            }
            catch (ManageabilityException ex)
            {
                log("amt security connection create fail");
                log(ex.ToString());
                // Retry with the opposite security setting; start fails only if both attempts
                // throw.
                try
                {
                    initData(mIp, mAccount, mPassword, !isTlsPriority);
                    tmpAmt = AMTInstanceFactory.CreateEX(mConnection);
                }
                catch (ManageabilityException ex2)
                {
                    log("amt no security connection create fail");
                    log(ex2.ToString());
                    return "amt connection create fail";
                }
            }

            try
            {




                // An empty ISO path is filled either with the shared empty.iso, created once if
                // missing, or with a fresh temporary copy of DummyFile.iso.
                if ((mISOPath == null) || (mISOPath.Length == 0))
                {
                    mIsoNeedDelete = true;
                    if (mHasSlot)
                    {
                        mISOPath = mEmptyIso;
                        if(!File.Exists(mISOPath))
                        {
                            if (Util.createEmptyFile(mISOPath) == false)
                            {
                                return "empty iso file create fail";
                            }
                        }

                    }
                    else
                    {
                        mISOPath = Util.getTempData("iso");
                        if (File.Exists(mISODefualtFile) == true)
                        {
                            File.Copy(mISODefualtFile, mISOPath);
                        }
                        else
                        {
                            log("default iso file unexist");
                            return "default iso file unexist";
                        }
                    }

                }
                else
                {

                    // A non-empty path must already exist, or start returns before any IDER call.
                    string fileExistRet = checkFileExist(mISOPath);
                    if(fileExistRet.Length >0)
                    {
                        return fileExistRet;
                    }

                }

                // The floppy slot follows the same rules as the ISO slot, using empty.img and
                // DummyFile.img.
                if ((mFloppyPath == null) || (mFloppyPath.Length == 0))
                {
                    mFloppyNeedDelete = true;

                    if (mHasSlot)
                    {
                        mFloppyPath = mEmptyImg;

                        if (!File.Exists(mFloppyPath))
                        {
                            if (Util.createEmptyFile(mFloppyPath) == false)
                            {
                                return "empty img file create fail";
                            }
                        }

                    }
                    else
                    {
                        mFloppyPath = Util.getTempData("img");
                        if (File.Exists(mFloppyDefualtFile) == true)
                        {
                            File.Copy(mFloppyDefualtFile, mFloppyPath);
                        }
                        else
                        {
                           log("default img file unexist" + mFloppyDefualtFile);
                            return "default img file unexist " + mFloppyDefualtFile;
                        }
                    }

                }
                else
                {

                    string fileExistRet = checkFileExist(mFloppyPath);
                    if (fileExistRet.Length > 0)
                    {
                        return fileExistRet;
                    }

                }

                // Assigned only after both paths are settled, so every earlier return leaves mAmt
                // as it was and the finally block disposes tmpAmt. If StartIDER then throws, the
                // instance stays in mAmt and is not disposed.
                this.mAmt = tmpAmt;

                
                // Handlers are attached before StartIDER, so state changes raised during startup
                // are logged too.
                mAmt.RedirectionIDER.SetInterfaceState(true);
                mAmt.RedirectionIDER.OnUserConsentRequired += RedirectionIDER_OnUserConsentRequired;
                mAmt.RedirectionIDER.OnStatusChange += RedirectionIDER_OnStatusChange;
                log("mISOPath=" + mISOPath + ",mFloppyPath=" + mFloppyPath);
                mAmt.RedirectionIDER.StartIDER(mISOPath, mFloppyPath);
               
            }
            catch (ManageabilityException ex)
            {
                // An exception with an empty message is reported with a fixed text instead of "".
                if ((ex != null) && (ex.Message.Length > 0))
                {
                    return ex.Message;
                }
                else
                {
                    return "connect remove fail";
                }
            }
            finally
            {
                // An instance that start() did not keep in mAmt is released here.
                if (this.mAmt != tmpAmt)
                {
                    tmpAmt.Dispose();
                }
            }

            return "OK";

        }




        /// <summary>
        /// Both event handlers only log, tagging each entry with the target IP.
        /// </summary>
        private void RedirectionIDER_OnStatusChange(object sender, IDEREventArgs e)
        {
            log("OnStatusChange " + mIp + ":" +e.State.ToString());
          
        }

        private void RedirectionIDER_OnUserConsentRequired(object sender, EventArgs e)
        {
            log("OnUserConsentRequired " + mIp);
        }



        public void log(string msg)
        {
            // The console is always written; the logs object only when one was given to the
            // constructor.
            Console.WriteLine(msg);
           if(mlog != null)
            {
                mlog.log(msg);
            }


        }
    }



}
