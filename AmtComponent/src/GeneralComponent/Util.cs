/*
 * Static helpers: a process-wide log sink set through setlog, a timestamped temp file path under
 * the common application data folder, empty file creation, and the paths of the process executable
 * and the entry assembly.
 */
using LogsSpace;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace GeneralComponent
{
    class Util
    {
        static LogsSpace.logs mlog;
        public static void setlog(logs logs)
        {
            mlog = logs;
        }

        public static string getTempData(string ext)
        {
            string dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\BRIVERIA\\temp\\file";

            if (!Directory.Exists(dir)) //如果不存在就創建file文件夾　
            {
                Directory.CreateDirectory(dir);
            }
            // ToFileTime gives the current time as a count of 100-nanosecond ticks, so the file
            // name is that number plus the extension, for example "<ticks>.wav" for ext "wav".
            string start = DateTime.Now.ToFileTime().ToString();

            dir = dir + "\\" + start + "." + ext;
            return dir;

        }
        public static string getProcessPath()
        {
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        public static bool createEmptyFile(string path)
        {
            // Returns false both when the file already exists and when creation fails; it returns
            // true only if it created the file.
            if (!File.Exists(path))
            {
                try
                {
                    // Close releases the handle that File.Create opens, so the new file is left
                    // unlocked.
                    File.Create(path).Close();
                    return true;
                }
                catch (Exception e)
                {
                    log(e.Message);
                }
            }
            return false;
        }


        //------------對log進行工具化--------------
        public static void log(string msg)
        {
            Trace.WriteLine(msg);
            // Until setlog is called, messages go only to Trace.
            if (mlog != null)
                mlog.log(msg);
        }

        public static string getProcessDir()
        {
            // The program's own folder; under Mono the process's main module is the runtime.
            return Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }
	}
}
