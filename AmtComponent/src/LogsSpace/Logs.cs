/*
 * Writes timestamped lines to a per-name log file in an APRO\Log folder under the common
 * application data folder. Construction reads an optional config file, picks the file name and
 * deletes any earlier log with that name. In keep-open mode it also opens one StreamWriter that
 * stays open until leave; otherwise each log call opens, appends and closes the file. A failed
 * delete or write clears mDebug, which makes every later log call return without writing.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Diagnostics;


namespace LogsSpace
{
    public class logs
    {
        private string mPath;
        private string mName = "";
        private string mLogPath;
        private StreamWriter mSW;

        /// <summary>
        /// True keeps one writer open for the object's lifetime; false reopens the file for every
        /// message.
        /// </summary>
        private bool mCreateHandleOne;
        private string Project = "APRO\\Log";

        public logs(string name, bool createOne)
        {
            readLogConfig();
            mName = name;


            mCreateHandleOne = createOne;
            init();

        }
        private bool mDebug = true;

        public logs()
        {
            // Frame 1 is the method that called this constructor, so the name becomes the caller's
            // namespace and type joined by "_", for example "AmtComponent_ManHandler".
            MethodBase MB = new StackTrace().GetFrame(1).GetMethod();
            mName = MB.DeclaringType.Namespace + "_" + MB.DeclaringType.Name;
            readLogConfig();
            init();

        }

        public void init()
        {

            mPath = GetTempPath();
            mLogPath = mPath + mName + ".log";

            try
            {
                // Each construction starts a fresh log, so earlier contents with the same name are
                // discarded.
                if (File.Exists(mLogPath))
                    File.Delete(mLogPath);
            }
            catch (Exception e)
            {
                log("file create fail=" + e.Message);
                // With logging off, every later log call returns at once.
                mDebug = false;
                return;
            }


            if (mCreateHandleOne)
            {
                mSW = File.AppendText(mLogPath);
                if (mSW == null)
                {
                    mDebug = false;
                }
            }

        }
        public bool CreateDirectoryRecursively(string path)
        {
            try
            {
                // Builds the path one level at a time. For example, "C:\ProgramData\APRO\Log\"
                // splits into "C:", "ProgramData", "APRO", "Log" and a trailing empty part. The
                // drive gets "\" appended, and each later part is combined with the previous
                // prefix, so each folder is created in turn.
                string[] pathParts = path.Split('\\');
                for (int i = 0; i < pathParts.Length; i++)
                {
                    if (i == 0 && pathParts[i].Contains(":"))
                        pathParts[i] += "\\";
                    else if (i == pathParts.Length - 1 && pathParts[i].Contains("."))
                        return true;
                    if (i > 0)
                        pathParts[i] = Path.Combine(pathParts[i - 1], pathParts[i]);
                    if (!Directory.Exists(pathParts[i]))
                        Directory.CreateDirectory(pathParts[i]);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Errors are swallowed, and the caller sees only false.
                ex.ToString();
                return false;
            }
        }
        public void readLogConfig()
        {
            string BriveriaConfig = GetTempPath() + "briveria.cfg";

            if (!File.Exists(BriveriaConfig))
            {
                return;
            }

            StreamReader sr = null;
            try
            {
                sr = new StreamReader(BriveriaConfig);
                string config = sr.ReadLine();

                // Only a first line that is exactly "file" sets mDebug; any other content leaves
                // it unchanged.
                if (config != null && config.Length > 0 && config.CompareTo("file") == 0)
                    mDebug = true;
            }
            catch (Exception e)
            {
                e.ToString();
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }

        }

        public string GetTempPath()
        {
            string dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\";
            dir = dir + Project + "\\";
            // Called by both the constructor path and init, so the log folder exists before the
            // file is deleted or opened.
            CreateDirectoryRecursively(dir);

            if (!dir.EndsWith(@"\"))
                dir += "\\";
            return dir;
        }

        public void leave()
        {
            if (mSW != null)
                mSW.Close();
        }



        public void log(string msg)
        {
            if (!mDebug)
                return;

            if (mCreateHandleOne)
            {
                try
                {
                    // {0:G} formats the current time in the culture's general date/time pattern,
                    // and a period is appended after the message.
                    string sLog = String.Format("{0:G}: {1}.", System.DateTime.Now, msg);
                    mSW.WriteLine(sLog);
                    mSW.Flush();
                }
                catch (Exception e)
                {
                    e.ToString();
                    mDebug = false;
                }
            }
            else
            {
                StreamWriter sw = null;
                try
                {
                    // Reopening for each message means the file is not held open between calls.
                    sw = File.AppendText(mPath + mName + ".log");
                    string sLog = String.Format("{0:G}: {1}.", System.DateTime.Now, msg);
                    sw.WriteLine(sLog);
                    sw.Flush();
                }
                catch (Exception e)
                {
                    e.ToString();
                    mDebug = false;
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }
    }


   
}
