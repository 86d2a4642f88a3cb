/*
 * Writes timestamped lines to a per-name log file in the Log folder under the common application
 * data folder. Any earlier file of that name is deleted when an instance is built. Both
 * constructors read the config, set the name and call init, which fixes the file path and, in
 * keep-open mode, opens one append stream that leave closes. In the other mode, each log call
 * opens, writes to and closes the file. The mDebug flag gates all writing, and a failure to delete
 * the old file or to write a line turns it off for the instance's life.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LogsSpace
{
    public class logs
    {
        
        private string mName = "";
        private string mPath;
        private string mLogPath;
        private StreamWriter mSW;
        private bool mCreateHandleOne;    
        private string Project = "APRO\\Log";
        public logs(string name,bool createOne)
        {
            readLogConfig();
            mName = name;
            mCreateHandleOne = createOne;
            init();
        }

        public logs()
        {
            // Frame 1 is the caller that constructs this instance, so its namespace and type name
            // become the file name. This constructor leaves keep-open mode off.
            var method = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();
            mName = method.DeclaringType.Namespace + "_" + method.DeclaringType.Name;
            readLogConfig();
            init();
        }

        public void init()
        {
            mPath = GetTempPath();
            mLogPath = mPath + mName + ".log";
            try
            {
                if (File.Exists(mLogPath))
                {
                    // Deleting first means each instance starts with an empty file, which later
                    // writes only append to.
                    File.Delete(mLogPath);
                }
            }
            catch (Exception ex)
            {
                this.log("file create fail=" + ex.Message);
                mDebug = false;
                return;
            }           

            if (mCreateHandleOne)
            {
                // This stream stays open for the instance's life, so leave must be called to close
                // it.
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
                // For example, C:\a\b.txt splits into C:, a and b.txt. C: becomes C:\ so that
                // Path.Combine roots on it, and C:\a is created if needed. Then b.txt, being the
                // last part and containing a dot, ends the loop without becoming a folder.
                string[] pathParts = path.Split(new char[] { '\\' });

                for (int i = 0; i < pathParts.Length; i++)
                {
                    if (i == 0 && pathParts[i].Contains(":"))
                        pathParts[i] = pathParts[i] + "\\";

                    else if (i == pathParts.Length - 1 && pathParts[i].Contains("."))
                        return true;

                    // Each part is joined to the prefix built before it, so every level is created
                    // in order from the root down.
                    if (i > 0) pathParts[i] = Path.Combine(pathParts[i - 1], pathParts[i]);
                    if (!Directory.Exists(pathParts[i]))
                        Directory.CreateDirectory(pathParts[i]);

                }
                return true;
            }
            catch (Exception e)
            {
                e.ToString();
                return false;
            }
        }

        private bool mDebug = true;
         
        public void readLogConfig()
        {
            string path = GetTempPath() + "briveria.cfg";
            if (!File.Exists(path))
            {
                return;
            }
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(path);
                string str = sr.ReadLine();
                // Only a first line reading exactly file sets the flag. A missing file, other text
                // or a read error leaves it as it was.
                if(str != null && str.Length > 0 && str.CompareTo("file") == 0)
                {
                    mDebug = true;
                }
            }

            catch (System.Exception e)
            {
                e.ToString();
               
            }
            finally
            {
                if(sr != null)
                { 
                    sr.Close();
                }
            }    
        }

        public string GetTempPath()
        {
          
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\";
            path = path + Project + @"\";              
            // This runs on each call, so the folder is recreated if it was removed.
            CreateDirectoryRecursively(path);
            if (!path.EndsWith("\\"))
            {
                path += "\\";
            }
            return path;
        }

        public void leave()
        {
            if(mSW != null )
            {
                mSW.Close();
            }
        }
      
        public void log(string msg)
        {
            if(!mDebug)
            {
                return;
            }
            if (mCreateHandleOne)
            {
                try
                {
                    // G gives the short date and long time of the current culture, and a period is
                    // appended after the message.
                    string line = string.Format("{0:G}: {1}.", DateTime.Now, msg);
                    mSW.WriteLine(line);
                    mSW.Flush();
                }
                catch (System.Exception e)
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
                  
                    sw = File.AppendText(mPath + mName + ".log");
                    string line = string.Format("{0:G}: {1}.", DateTime.Now, msg);
                    sw.WriteLine(line);
                    sw.Flush();

                }
                catch (System.Exception e)
                {
                    e.ToString();
                    mDebug = false;

                }
                finally
                {
                    if(sw != null)
                    {
                        sw.Close();
                    }
                    
                }
            }
        }
    }
}
